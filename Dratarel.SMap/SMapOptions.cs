/*
 * Holds the settings a map view or headless map starts from: the tile service and its credentials,
 * style, language, camera, offline region and feature switches. ResolvedStyleName and
 * ResolvedLanguage apply the precedence rules: an explicit name or language wins over the
 * fallback. IdentityHeaders builds request headers from a given identity set plus the optional
 * key.
 */
using System.Globalization;

namespace Dratarel.SMap;

/// <summary>Options for <see cref="SMapView" />, and for its headless <see cref="SMapMap" />.</summary>
public sealed class SMapOptions
{
    /// <summary>The tile service.</summary>
    public Uri BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>The public tile service, the BaseUrl default.</summary>
    public static readonly Uri DefaultBaseUrl = new("https://tiles.example");

    /// <summary>A session token.</summary>
    public string? Token { get; set; }

    /// <summary>Supplies the current session token.</summary>
    public Func<Task<string?>>? GetToken { get; set; }

    /// <summary>A key, sent as an <c>X-SMap-Key</c> header.</summary>
    public string? ApiKey { get; set; }

    /// <summary>A cartographic style, overridden by <see cref="StyleName"/>.</summary>
    public SMapStyle Style { get; set; }

    /// <summary>A cartographic style, named; normalized before use.</summary>
    public string? StyleName { get; set; }

    /// <summary>The style edition's own name: <see cref="StyleName"/>, else <see cref="Style"/>.</summary>
    public string ResolvedStyleName
    {
        // Recomputed on each read, so changing StyleName or Style later takes effect at once.
        get
        {
            // A StyleName that is null, empty or only whitespace does not count, and the Style
            // enum value is used instead.
            if (!string.IsNullOrWhiteSpace(StyleName))
                return SMapStyleName.Normalize(StyleName);
            return SMapStyles.Name(Style);
        }
    }

    // ------------------------------------------------------------- street names

    public static string SystemLanguage
    {
        get
        {
            // Under the invariant culture the name is empty, which is why the empty case falls
            // back to "en".
            var name = CultureInfo.CurrentUICulture.Name;
            // For example, a German UI culture gives "de-DE", and an invariant one gives "en".
            return string.IsNullOrEmpty(name) ? "en" : name;
        }
    }

    /// <summary>
    /// Names roads in a language of their own, as a BCP 47 tag; null takes
    /// the system's.
    /// </summary>
    public string? Language { get; set; }

    /// <summary><see cref="Language"/>, else the system's.</summary>
    public string ResolvedLanguage => string.IsNullOrWhiteSpace(Language) ? SystemLanguage : Language;

    /// <summary>Opens on this point.</summary>
    public SMapLatLng? Center { get; set; }

    /// <summary>Opens at this zoom.</summary>
    public double? Zoom { get; set; }

    /// <summary>Bearing in degrees.</summary>
    public double Bearing { get; set; }

    /// <summary>Camera tilt in degrees.</summary>
    public double Pitch { get; set; }

    /// <summary>Test seam: the HTTP client handler.</summary>
    public HttpMessageHandler? HttpHandler { get; set; }

    /// <summary>Test seam: the offline store's backing store.</summary>
    public ISMapKeyValueStore? Store { get; set; }

    /// <summary>
    /// Map gestures need two fingers or the control key; a page scroll
    /// passes.
    /// </summary>
    public bool CooperativeGestures { get; set; }

    /// <summary>The renderer.</summary>
    public SMapRenderer Renderer { get; set; }

    /// <summary>Indoor maps.</summary>
    public SMapIndoorMode Indoor { get; set; }

    /// <summary>The floor plan service; null is the installation's default.</summary>
    public Uri? IndoorUrl { get; set; }

    /// <summary>Map matching options.</summary>
    public SMapRoadAttributesOptions? RoadAttributes { get; set; }

    /// <summary>Live traffic options.</summary>
    public SMapTrafficOptions? Traffic { get; set; }

    /// <summary>Tile body encoding.</summary>
    public SMapTileEncoding? TileEncoding { get; set; }

    /// <summary>
    /// Shows this downloaded region's own map, where <see cref="OfflineDirectory" />
    /// names the installation.
    /// </summary>
    public string? OfflineRegion { get; set; }

    /// <summary><see cref="OfflineRegion" /> 's installation; null is the platform's default.</summary>
    public string? OfflineDirectory { get; set; }

    /// <summary>Tool options.</summary>
    public SMapToolsOptions Tools { get; set; } = new();

    /// <summary>Shows the unavailable notice.</summary>
    public bool UnavailableNotice { get; set; } = true;

    /// <summary>Falls back to offline use.</summary>
    public bool OfflineFallback { get; set; } = true;

    /// <summary>Refreshes offline data on its own.</summary>
    public bool OfflineAutoRefresh { get; set; } = true;

    /// <summary>
    /// The identity headers with the key added as <c>X-SMap-Key</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> IdentityHeaders(
        IReadOnlyDictionary<string, string> identity, string? apiKey)
    {
        // A case-insensitive copy, so an identity entry spelled "x-smap-key" is replaced rather
        // than sent twice, and the caller's dictionary is left untouched.
        var headers = new Dictionary<string, string>(identity, StringComparer.OrdinalIgnoreCase);
        // A null or empty key adds nothing, and the identity headers pass through as they are.
        if (!string.IsNullOrEmpty(apiKey))
            headers["X-SMap-Key"] = apiKey;
        // The result is always a new dictionary, even when no key was added.
        return headers;
    }

    /// <summary>The candidate nodes.</summary>
    public IList<Uri> Nodes { get; set; } = new List<Uri>();

    /// <summary>Snaps a fix to the nearest road.</summary>
    public bool Nearest { get; set; } = true;

}
