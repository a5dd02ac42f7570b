using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// One map page's bootstrap configuration, written into the page by <see cref="Script"/> so the page can read it when
/// its own scripts load.
/// </summary>
/// <remarks>
/// <see cref="ToJson"/> builds the object with <c>System.Text.Json.Nodes</c>, and the page receives it as a literal
/// parsed at runtime.
/// </remarks>
internal sealed record SMapPageConfig
{
    /// <summary>
    /// The server origin, a full URL with scheme and host.
    /// </summary>
    internal required Uri Node { get; init; }

    /// <summary>
    /// What the map opens as, from the catalogue. A set <see cref="StyleName"/> wins over <see cref="Style"/>.
    /// </summary>
    internal SMapStyle Style { get; init; }

    /// <summary>
    /// When set, this name is written as the style instead of the catalogue name of Style.
    /// </summary>
    internal string StyleName { get; init; }

    /// <summary>
    /// The language code the page is given.
    /// </summary>
    internal required string Language { get; init; }

    /// <summary>
    /// A token agreed in advance; written only when it is not empty.
    /// </summary>
    internal string Token { get; init; }

    /// <summary>Whether the page may exchange for a token when none was agreed.</summary>
    internal bool GetToken { get; init; }

    /// <summary>
    /// Written as "apiKey" only when not null or empty.
    /// </summary>
    internal string ApiKey { get; init; }

    /// <summary>
    /// Extra headers, written in ordinal key order.
    /// </summary>
    internal required IReadOnlyDictionary<string, string> Headers { get; init; }

    /// <summary>
    /// Node origins, written in the order given.
    /// </summary>
    internal required IReadOnlyList<string> NodeHosts { get; init; }

    /// <summary>Where the map centres, or <c>null</c> to leave it out.</summary>
    internal SMapLatLng? Center { get; init; }

    /// <summary>Where the map opens as a zoom level, or <c>null</c> to leave it out.</summary>
    internal double? Zoom { get; init; }

    /// <summary>Degrees.</summary>
    internal double Bearing { get; init; }

    /// <summary>Degrees.</summary>
    internal double Pitch { get; init; }

    /// <summary>Tool settings, copied into the configuration when set.</summary>
    internal JsonObject Tools { get; init; }

    /// <summary>
    /// Whether panning stays free until a control is held; written only when <c>true</c>.
    /// </summary>
    internal bool CooperativeGestures { get; init; }

    /// <summary>
    /// Whether the page shows the unavailable notice; written only when <c>false</c>.
    /// </summary>
    internal bool UnavailableNotice { get; init; } = true;

    /// <summary>
    /// <c>headers</c> is sorted ordinally first, so the same configuration always writes the same way.
    /// </summary>
    internal JsonObject ToJson()
    {
        // Headers are copied in ordinal key order, so two dictionaries with the same entries
        // always write the same JSON whatever their insertion order.
        var headers = new JsonObject();
        foreach (var (name, value) in Headers.OrderBy(h => h.Key, StringComparer.Ordinal)) headers[name] = value;
        var hosts = new JsonArray();
        // Hosts keep the caller's order; they are not sorted or deduplicated here.
        foreach (var host in NodeHosts) hosts.Add(host);
        // These keys are always written, even when a header map or host list is empty; the
        // optional keys are added below only when they carry a value.
        var config = new JsonObject
        {
            ["node"] = SMapNodeSelector.Trim(Node),
            ["style"] = StyleName ?? SMapStyles.Name(Style),
            ["language"] = Language,
            ["getToken"] = GetToken,
            ["headers"] = headers,
            ["nodeHosts"] = hosts,
            ["bearing"] = Bearing,
            ["pitch"] = Pitch,
        };
        // Empty means absent: no "token" or "apiKey" key is written then.
        if (!string.IsNullOrEmpty(Token)) config["token"] = Token;
        // ApiKey follows the same rule as Token: null or empty leaves the key out entirely.
        if (!string.IsNullOrEmpty(ApiKey)) config["apiKey"] = ApiKey;
        // Center is written as an object with separate lat and lng fields.
        if (Center is { } c) config["center"] = new JsonObject { ["lat"] = c.Lat, ["lng"] = c.Lng };
        if (Zoom is { } zoom) config["zoom"] = zoom;
        // The tools object is deep-cloned because a JsonNode can have only one parent; attaching
        // Tools directly would tie it to this config and fail on a second call to ToJson.
        if (Tools is not null) config["tools"] = Tools.DeepClone();
        // Only the non-default values of these two flags are written, so an absent key means
        // cooperative gestures off and the notice shown.
        if (CooperativeGestures) config["cooperativeGestures"] = true;
        if (!UnavailableNotice) config["unavailableNotice"] = false;
        return config;
    }

    /// <summary>
    /// The script that sets the page's configuration from <see cref="ToJson"/>, parsed from a literal at runtime.
    /// </summary>
    internal string Script() => "window.__smapConfig = JSON.parse(" + SMapCommands.Literal(ToJson()) + ");";
}
