/*
 * Builds the reply to one token request from the page: a JSON object of type token that echoes the
 * request's id and carries either a token or an error message. A kind of the form layer:<id> is
 * answered through the layerTokens callback, a missing kind by the map provider, and the string
 * traffic by the traffic provider. Only the map path reports outward, through mapToken on success
 * and mapError on an SMapException.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Dratarel.SMap;

/// <summary>
/// The page's `token' commands asking the API for a bearer: vector tiles, the raster
/// sources, the icons, and a tile layer hosted on another address - one envelope each
/// way. The C# half of Chart's PageToken(s); ReplyAsync's envelope is SMapCommands': three
/// clients, one envelope.
/// </summary>
internal static class SMapPageTokens
{
	/// <summary>
	/// The reply to one token command. Chart branches on the request's own optional kind
	/// key, never on its presence: kind: "layer:&lt;id&gt;" asks layerTokens' source;
	/// kind: "traffic" asks the traffic provider; a request with no kind is the map token,
	/// forwarded on mapToken. A failed renewal answers an error; the id is kept,
	/// the token unchanged.
	/// </summary>
	internal static async Task<JsonObject> ReplyAsync(JsonObject request, SMapTokenProvider map,
		SMapTokenProvider traffic, Action<string> mapToken, Action<SMapException> mapError,
		Func<string, Func<Task<string>>> layerTokens = null)
	{
		// The id is deep-cloned because a JsonNode can have only one parent, so the request's own
		// node cannot also be added to the reply; a missing id goes out as null.
		var reply = new JsonObject { ["type"] = "token", ["id"] = request["id"]?.DeepClone() };
		// A layer's own source is a second token endpoint, and not the map's renewing one
		// - answered once, by the address that set the layer.
		var kind = SMapTileLayersJson.TokenLayer(request);
		if (kind is not null)
			try
			{
				// No source, or no token from it: the reply carries an error.
				var ask = layerTokens?.Invoke(kind);
				var token = ask is null ? null : await ask();
				if (string.IsNullOrEmpty(token)) reply["error"] = "sMap: no layer token";
				else reply["token"] = token;
			}
			catch (Exception e) when (e is not OutOfMemoryException) { reply["error"] = e.Message; }
		else
		{
			// The indexer returns null both for an absent key and for a JSON null, so either case
			// counts as a map token request.
			var ofMap = request["kind"] is null;
			// Any kind other than the string traffic leaves the provider null, so a kind such as
			// weather gets the no traffic token error.
			var provider = ofMap ? map : request["kind"] is JsonValue { } k
				&& k.GetValueKind() == JsonValueKind.String && (string)k is "traffic" ? traffic : null;
			try
			{
				var token = provider is null ? null : await provider.RefreshAsync();
				if (string.IsNullOrEmpty(token))
					reply["error"] = ofMap ? "sMap: no token" : "sMap: no traffic token";
				else
				{
					// mapToken sees only the map token; traffic tokens go out solely in the reply.
					if (ofMap) mapToken(token);
					reply["token"] = token;
				}
			}
			catch (SMapException x)
			{
				if (ofMap) mapError(x);
				reply["error"] = x.Message;
			}
		}
		return reply;
	}
}
