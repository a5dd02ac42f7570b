using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// <c>/v1/convert?from=&lt;format&gt;</c>: sends a file to the converter and returns its JSON answer.
/// <list type="bullet">
/// <item><description>The file is sent as the request body.</description></item>
/// <item><description>A node that answers with a status under 500 other than 200 is <b>not</b> retried on the next
/// node. Only a 5xx and network or timeout failures roll over.</description></item>
/// </list>
/// The server's <c>error</c> or <c>message</c> field is carried on <see cref="SMapException"/> with the HTTP status
/// attached.
/// </summary>
public sealed class SMapConvertClient
{
    private readonly SMapNodeSelector nodes;
    private readonly SMapTokenProvider? tokens;
    private readonly IReadOnlyDictionary<string, string> headers;
    private readonly SMapHttp http;

    public SMapConvertClient(
        SMapNodeSelector nodes, string? apiKey = null, SMapTokenProvider? tokens = null, HttpMessageHandler? handler = null)
    {
        this.nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
        this.tokens = tokens;
        headers = SMapOptions.IdentityHeaders(SMapAppIdentity.Current, apiKey);
        http = new SMapHttp(handler, SMapNodeHosts.Shared);
    }

    /// <summary>
    /// How long one request to the converter may take.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A string source, sent as UTF-8.
    /// </summary>
    public Task<JsonObject> ConvertAsync(
        string text, string format, string? lat = null, string? lng = null, CancellationToken cancel = default) =>
        ConvertAsync(Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text))), format, lat, lng, cancel);

    /// <summary>
    /// Returns the converter's answer, parsed to <c>JsonObject</c>.
    /// </summary>
    public async Task<JsonObject> ConvertAsync(
        byte[] body, string format, string? lat = null, string? lng = null, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Checked before any token or node lookup, so an oversized body costs no network call. The
        // limit is 20 × 1024 × 1024 bytes.
        if (body.Length > SMapFormats.MaxConvertBytes)
            throw new SMapException(SMapErrorKind.InvalidArgument, "the converter takes files of at most 20 MB");
        // Called only to throw early on an unknown format; ConvertUrl normalizes again for each
        // node.
        SMapFormats.Normalize(format);
        // Once, not once per node.
        var token = tokens is null ? null : await tokens.CurrentAsync().ConfigureAwait(false);
        var known = await nodes.NodesAsync().ConfigureAwait(false);
        SMapException? last = null;
        // With no known nodes, the nearest node is tried as the single candidate.
        var sequence = known.Count == 0
            ? [await nodes.NearestNodeAsync().ConfigureAwait(false)]
            : (IEnumerable<Uri>)known;
        foreach (var node in sequence)
        {
            var url = SMapFormats.ConvertUrl(node, format, lat, lng);
            try
            {
                var (status, answer) = await http.PostAsync(
                    url, body, "application/octet-stream", Timeout, headers, token, cancel).ConfigureAwait(false);
                // A 5xx demotes the node and moves on, remembering this failure in case every node
                // fails.
                if (status >= 500)
                {
                    nodes.Demote(node);
                    last = new SMapException(SMapErrorKind.Http, "the converter failed", url.AbsoluteUri, status);
                    continue;
                }
                // Any other non-200 status is thrown straight out: the catch below matches only
                // Network and Timeout, so the next node is not tried.
                if (status != 200)
                    throw new SMapException(SMapErrorKind.Format, ErrorText(answer) ?? "the file could not be read", url.AbsoluteUri, status);
                try
                {
                    // A JSON answer that is not an object, such as an array or a bare value, is
                    // rejected here.
                    return JsonNode.Parse(answer) as JsonObject
                        ?? throw new SMapException(SMapErrorKind.Format, "the converter did not answer a FeatureCollection", url.AbsoluteUri);
                }
                catch (JsonException inner)
                {
                    throw new SMapException(SMapErrorKind.Format, "the converter did not answer JSON", url.AbsoluteUri, 0, inner);
                }
            }
            catch (SMapException e) when (e.Kind is SMapErrorKind.Network or SMapErrorKind.Timeout)
            {
                // Network and timeout failures demote the node and roll over to the next one.
                nodes.Demote(node);
                last = e;
            }
        }
        // The last failure seen is rethrown; the fallback applies only when no node was tried at
        // all.
        throw last ?? new SMapException(SMapErrorKind.Network, "no node to convert on");
    }

    /// <summary>The server's <c>error</c> or <c>message</c> field, or <c>null</c> when the answer has none.</summary>
    private static string? ErrorText(byte[] answer)
    {
        // A missing field or a non-string value yields null, so the caller falls back to its
        // generic text.
        try { return (JsonNode.Parse(answer) as JsonObject)?["error"]?.GetValue<string>() ?? (JsonNode.Parse(answer) as JsonObject)?["message"]?.GetValue<string>(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }
}
