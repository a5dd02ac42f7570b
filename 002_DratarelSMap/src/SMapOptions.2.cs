namespace Dratarel.SMap;

/// <summary>How the SDK connects and how the map is first shown.</summary>
public sealed class SMapOptions
{
    /// The default service.
    public static readonly Uri DefaultBaseUrl = new("https://tile.mapservice.example");

    /// <summary>Base URL of the service.</summary>
    public Uri BaseUrl { get; set; } = DefaultBaseUrl;

    /// The access token.
    public string? Token { get; set; }

    /// Returns a fresh token.
    public Func<Task<string?>>? GetToken { get; set; }

    /// Optional API key, sent as `X-SMap-Key`.
    public string? ApiKey { get; set; }

    /// <summary>Extra nodes to try before any has been discovered.</summary>
    public IList<Uri> Nodes { get; set; } = new List<Uri>();

    /// <summary>Send requests to the nearest node. Off, everything goes to `BaseUrl` alone.</summary>
    public bool Nearest { get; set; } = true;

    /// Options for the tools.
    public SMapToolsOptions Tools { get; set; } = new();

    /// Map style, resolved into `ResolvedStyleName`.
    public SMapStyle Style { get; set; }

    /// Raw style name; takes precedence over `Style` when set.
    public string? StyleName { get; set; }

    /// Language of the map's labels. Unset, the map is shown in the language the program runs in.
    public string? Language { get; set; }

    /// <summary>What `Language` stands for when it is left unset: the current UI culture name, or `en` when there is none.</summary>
    public static string SystemLanguage =>
        System.Globalization.CultureInfo.CurrentUICulture.Name is { Length: > 0 } name
            ? name
            : "en";

    /// The style name in use: `StyleName` when set, otherwise the name of `Style`.
    public string ResolvedStyleName =>
        !string.IsNullOrWhiteSpace(StyleName) ? SMapStyleName.Normalize(StyleName) : SMapStyles.Name(Style);

    /// The language in use: `Language` when set, otherwise `SystemLanguage`.
    public string ResolvedLanguage =>
        !string.IsNullOrWhiteSpace(Language) ? Language : SystemLanguage;

    /// Copies the identity headers, case-insensitively, and adds the API key as `X-SMap-Key` when there is one.
    public static IReadOnlyDictionary<string, string> IdentityHeaders(IReadOnlyDictionary<string, string> identity, string? apiKey)
    {
        // Case-insensitive keys mean an "x-smap-key" already in identity is overwritten by apiKey
        // rather than sent twice.
        var result = new Dictionary<string, string>(identity, StringComparer.OrdinalIgnoreCase);
        // A null or empty apiKey leaves any key already in identity untouched.
        if (!string.IsNullOrEmpty(apiKey)) result["X-SMap-Key"] = apiKey;
        return result;
    }

    /// Initial center.
    public SMapLatLng? Center { get; set; }

    /// Initial zoom.
    public double? Zoom { get; set; }

    /// Initial bearing (rotation) in degrees.
    public double Bearing { get; set; }

    /// Initial pitch (tilt) in degrees.
    public double Pitch { get; set; }

    /// Replaces the HTTP transport; set in tests.
    public HttpMessageHandler? HttpHandler { get; set; }

    /// Where learned nodes are remembered.
    public ISMapKeyValueStore? Store { get; set; }

    /// <summary>Cooperative gestures on the map.</summary>
    public bool CooperativeGestures { get; set; }

    /// <summary>Whether the map shows a notice when the service is unavailable. On by default.</summary>
    public bool UnavailableNotice { get; set; } = true;
}
