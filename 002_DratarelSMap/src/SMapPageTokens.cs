/*
 * Answers one page token request with a 'token' reply that echoes the request id and carries
 * either a token or an error. A layer request gets its fetcher from layerTokens. Otherwise a
 * missing kind means the map provider, "traffic" means the traffic provider, and any other kind
 * means no provider, which ends in an error. Map refreshes also report to mapToken or mapError.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Dratarel.SMap;

/// <summary>The request handler the mini app's token fetches travel through, shared by every host: a layer token
/// request goes to the layer's token source, any other to the map's or the traffic provider.</summary>
internal static class SMapPageTokens
{
    /// <summary>Answers a token request with a 'token' reply carrying either the token or an error. An unknown token
    /// kind is answered with an error rather than refreshed as the map's token.</summary>
    internal static async Task<JsonObject> ReplyAsync(JsonObject request, SMapTokenProvider map, SMapTokenProvider traffic,
        Action<string> mapToken, Action<SMapException> mapError, Func<string, Func<Task<string>>> layerTokens = null)
    {
        // The id is deep-cloned because a JsonNode can have only one parent.
        var reply = new JsonObject { ["type"] = "token", ["id"] = request["id"]?.DeepClone() };
        if (SMapTileLayersJson.TokenLayer(request) is { } layer)
        {
            try
            {
                // A null layerTokens, a null fetcher or an empty token all give the same "no layer
                // token" error.
                string token = layerTokens?.Invoke(layer) is { } get ? await get() : null;
                if (string.IsNullOrEmpty(token))
                {
                    reply["error"] = "sMap: no layer token";
                }
                else
                {
                    reply["token"] = token;
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                reply["error"] = e.Message;
            }
            return reply;
        }

        var ofMap = request["kind"] is null;
        // An unknown kind such as "foo" leaves provider null, so the reply becomes "sMap: no
        // traffic token".
        var provider = ofMap ? map : request["kind"] is JsonValue v && v.GetValueKind() == JsonValueKind.String && (string)v == "traffic" ? traffic : null;
        try
        {
            if (await (provider?.RefreshAsync() ?? Task.FromResult<string>(null)) is not { Length: > 0 } token)
            {
                reply["error"] = ofMap ? "sMap: no token" : "sMap: no traffic token";
            }
            else
            {
                if (ofMap)
                {
                    mapToken(token);
                }
                reply["token"] = token;
            }
        }
        catch (SMapException e)
        {
            // Only SMapException is caught on this path, and only map failures reach mapError.
            if (ofMap)
            {
                mapError(e);
            }
            reply["error"] = e.Message;
        }
        return reply;
    }
}
