using System;
using System.Net.Http;

namespace Dratarel.SMap;

public static class SMapStyleUrl
{
    /// <summary>The absolute URL of one style's vector model of one node.</summary>
    public static Uri Build(Uri node, SMapStyle style, string? language, string? token, string? apiKey = null) =>
        Build(node, style.Name(), language, token, apiKey);

    /// <summary>The absolute URL of one style's vector model of one node, by name — a built-in
    /// style or a custom:&lt;id&gt; body.</summary>
    public static Uri Build(Uri node, string style, string? language, string? token, string? apiKey = null)
    {
        string s = SMapStyleName.Normalize(style);
        string? custom = SMapStyleName.CustomId(s);
        string resource = custom is null ? s : "custom/" + custom;
        // The '?' is added even when the query is empty, leaving a trailing '?'.
        return new Uri($"{SMapNodeSelector.Trim(node)}/v1/styles/{resource}?" + Query(language, token, apiKey));
    }

    // The node's query parameters in a fixed order: lang, token, key. Missing params are
    // omitted, not sent empty.
    internal static string Query(string? language, string? token, string? apiKey)
    {
        // The parameters are escaped with EscapeDataString, so a token with '&' or '=' stays a
        // single value.
        string q = string.IsNullOrEmpty(language) ? "" : "lang=" + Uri.EscapeDataString(language);
        if (!string.IsNullOrEmpty(token)) q += (q.Length > 0 ? "&" : "") + "token=" + Uri.EscapeDataString(token);
        if (!string.IsNullOrEmpty(apiKey)) q += (q.Length > 0 ? "&" : "") + "key=" + Uri.EscapeDataString(apiKey);
        return q;
    }
}
