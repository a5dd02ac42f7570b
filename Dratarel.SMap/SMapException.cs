namespace Dratarel.SMap;

/// <summary>
/// A failure of the package: <c>Kind</c> is the distinction a caller switches on; the message is for whoever reads
/// the log.
/// </summary>
public sealed class SMapException(
    SMapErrorKind kind, string message, string? url = null, int status = 0,
    Exception? inner = null) : Exception(Format(message, url, status), inner)
{
    public SMapErrorKind Kind { get; } = kind;
    public string? Url { get; } = url;
    public int Status { get; } = status;

    /// <summary>
    /// Every message begins <c>"sMap: "</c>, followed by the HTTP status and the URL when they are known.
    /// </summary>
    private static string Format(string message, string? url, int status)
    {
        // A message that already starts with "sMap:" is kept as it is, so a wrapped message is not
        // prefixed twice.
        var text = message.StartsWith("sMap:", StringComparison.Ordinal) ? message : "sMap: " + message;
        // A status of zero or less means no status is known and none is shown. Example: "x",
        // status 404, url "u" gives "sMap: x (HTTP 404) u".
        if (status > 0) text += $" (HTTP {status})";
        return string.IsNullOrEmpty(url) ? text : text + " " + url;
    }

    /// <summary>
    /// The id is appended as given, with no quoting.
    /// </summary>
    internal static SMapException NoLayer(string id) => new(SMapErrorKind.NoLayer, "no layer " + id);

    internal static SMapException InvalidGeoJson(string reason, Exception? inner = null) =>
        new(SMapErrorKind.InvalidGeoJson, "invalid GeoJSON (" + reason + ")", null, 0, inner);
}
