/*
 * Builds the style-server request address. The style goes through SMapStyleName.Normalize, a
 * custom style's id goes under custom/, and the query adds lang, token and key in that order, each
 * escaped and each only when non-empty. The enum overload turns the style into its wire name and
 * then follows the same string path.
 */
namespace Dratarel.SMap;

/// <summary>
/// The style-server request: GET {node}/v1/styles/{style}?lang=&lt;tag&gt;&amp;token=&lt;token&gt;&amp;key=&lt;key&gt;.
/// Kept apart from <see cref="SMapMap"/> so the request is pinned in isolation.
/// </summary>
public static class SMapStyleUrl
{
    /// <summary>Throws for an unknown style.</summary>
    public static Uri Build(Uri node, SMapStyle style, string language, string token, string apiKey = null) =>
        Build(node, SMapStyles.Name(style), language, token, apiKey);

    /// <summary>
    /// Throws for an unknown style and a bad custom id. Empty language/token/key are omitted, so a plain style
    /// request with none of them carries an empty query.
    /// <para/>
    /// A custom style goes to the same endpoint under <c>custom/</c>.
    /// </summary>
    public static Uri Build(Uri node, string style, string language, string token, string apiKey = null)
    {
        string name = SMapStyleName.Normalize(style);
        string custom = SMapStyleName.CustomId(name);
        // For example, custom:roads gives styles/custom/roads, while dark gives styles/dark.
        string styleKey = custom != null ? "custom/" + custom : name;
        // The node address passes through SMapNodeSelector.Trim before /v1/styles is appended, and
        // a query with no parts still leaves the trailing question mark.
        return new Uri($"{SMapNodeSelector.Trim(node)}/v1/styles/{styleKey}?{Query(language, token, apiKey)}");
    }

    internal static string Query(string language, string token, string apiKey)
    {
        // An ampersand is added only after an earlier part, e.g. a token alone gives token=t,
        // while language en with key k gives lang=en&key=k.
        string q = string.IsNullOrEmpty(language) ? "" : "lang=" + Uri.EscapeDataString(language);
        if (!string.IsNullOrEmpty(token))
        {
            q += (q.Length > 0 ? "&" : "") + "token=" + Uri.EscapeDataString(token);
        }

        if (!string.IsNullOrEmpty(apiKey))
        {
            q += (q.Length > 0 ? "&" : "") + "key=" + Uri.EscapeDataString(apiKey);
        }

        return q;
    }
}
