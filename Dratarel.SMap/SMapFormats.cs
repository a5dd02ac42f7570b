using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// What the converter takes, and how its request URL is built.
/// </summary>
public static class SMapFormats
{
    /// <summary>
    /// The largest file the converter is sent, so an oversized file is refused on this side.
    /// </summary>
    public const int MaxConvertBytes = 20_971_520;

    /// <summary>
    /// The formats, in the server's own spellings.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        ["kml", "kmz", "gpx", "polyline", "polyline6", "wkt", "wkb", "csv", "topojson", "geojson"];

    /// <summary>
    /// Trims and lower-cases the format, and raises <c>InvalidArgument</c> when it is not one of <see cref="All"/>.
    /// </summary>
    public static string Normalize(string? format)
    {
        // A null format becomes empty, so it fails the lookup; the error message quotes the raw
        // input, not the trimmed one.
        var value = (format ?? "").Trim().ToLowerInvariant();
        if (!All.Contains(value))
            throw new SMapException(SMapErrorKind.InvalidArgument,
                "unknown format \"" + format + "\" (" + string.Join(", ", All) + ")");
        return value;
    }

    /// <summary>
    /// Builds <c>/v1/convert?from=&lt;format&gt;</c> on the node, with <c>lat</c> and <c>lng</c> escaped and added
    /// only when given.
    /// </summary>
    public static Uri ConvertUrl(Uri node, string format, string? lat = null, string? lng = null)
    {
        // Normalize throws before any URL is built, so an unknown format never reaches the server.
        var query = "from=" + Normalize(format);
        // Empty and null coordinates are both left out; given values are escaped, since they are
        // caller text placed in a query string.
        if (!string.IsNullOrEmpty(lat)) query += "&lat=" + Uri.EscapeDataString(lat);
        if (!string.IsNullOrEmpty(lng)) query += "&lng=" + Uri.EscapeDataString(lng);
        // The trimmed node origin has the path appended directly.
        return new Uri(SMapNodeSelector.Trim(node) + "/v1/convert?" + query);
    }
}
