using System.Text;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>The plan editor panel's own small table of user-facing words.</summary>
/// <remarks>
/// The words are read from the embedded resource <c>SMap.plan-texts.json</c>, with one entry per string.
/// </remarks>
public static class SMapPlanTexts
{
    /// <summary>
    /// The resource text is read once, on first use, and shared by Json and the parsed table; a
    /// missing resource throws on that first use.
    /// </summary>
    private static readonly Lazy<string> RawText = new(() =>
    {
        using Stream stream = typeof(SMapPlanTexts).Assembly.GetManifestResourceStream("SMap.plan-texts.json")
            ?? throw new InvalidOperationException("sMap: the plan editor texts are missing from the package");
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    });

    private sealed record Table(
        IReadOnlyList<string> Keys,
        IReadOnlyList<string> Languages,
        string Fallback,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Texts);

    private static readonly Lazy<Table> Data = new(() =>
    {
        // An empty or null document parses as an empty object, so every list below comes out empty
        // and the fallback is "en".
        JsonNode document = JsonNode.Parse(RawText.Value) ?? new JsonObject();
        // Entries that are not strings are dropped, so Keys may be shorter than the array in the
        // resource.
        List<string> keys = PlanJson.Items(document["keys"]).Select(PlanJson.Str).OfType<string>().ToList();
        List<string> languages = PlanJson.Items(document["languages"]).Select(PlanJson.Str).OfType<string>().ToList();
        Dictionary<string, IReadOnlyDictionary<string, string>> texts = new(StringComparer.Ordinal);
        if (document["texts"] is JsonObject rows)
        {
            foreach ((string code, JsonNode? node) in rows)
            {
                Dictionary<string, string> row = new(StringComparer.Ordinal);
                if (node is JsonObject strings)
                {
                    foreach ((string key, JsonNode? value) in strings)
                    {
                        if (PlanJson.Str(value) is string text)
                        {
                            row[key] = text;
                        }
                    }
                }
                // A language whose entry is not an object still gets an empty row, so Language
                // will accept its code.
                texts[code] = row;
            }
        }
        return new Table(keys, languages, PlanJson.Str(document["fallback"]) ?? "en", texts);
    });

    /// <summary>The structured data as JSON text.</summary>
    public static string Json => RawText.Value;

    /// <summary>The keys every dictionary has, in one fixed order.</summary>
    public static IReadOnlyList<string> Keys => Data.Value.Keys;

    /// <summary>The language codes this panel has editing words for.</summary>
    public static IReadOnlyList<string> Languages => Data.Value.Languages;

    /// <summary>The dictionary a language without one of its own is shown in.</summary>
    public static string Fallback => Data.Value.Fallback;

    /// <summary>The dictionary a full language tag like <c>"sv-SE"</c> or <c>"zh-Hant"</c> is shown in.</summary>
    public static string Language(string tag)
    {
        string t = (tag ?? "en").ToLowerInvariant();
        // Traditional Chinese tags must be tested before the bare "zh" prefix, which would
        // otherwise send them to "zh-Hans".
        if (new[] { "zh-hant", "zh-tw", "zh-hk", "zh-mo", "zh_hant", "zh_tw", "zh_hk", "zh_mo" }.Any(p => t.StartsWith(p, StringComparison.Ordinal)))
        {
            return "zh-Hant";
        }
        if (t.StartsWith("zh", StringComparison.Ordinal))
        {
            return "zh-Hans";
        }
        // Only the primary subtag is kept: "sv-SE" becomes "sv", and falls back when no "sv" row
        // exists.
        string b = t.Split('-', '_')[0];
        return Data.Value.Texts.ContainsKey(b) ? b : Fallback;
    }

    /// <summary>The editing words for one language, as the panel's labels.</summary>
    /// <remarks>
    /// A non-empty label wins; otherwise the word comes from the language's dictionary, or the fallback
    /// language's, and failing both the key itself is used.
    /// </remarks>
    public static IReadOnlyDictionary<string, string> Texts(string tag, IReadOnlyDictionary<string, string>? labels = null)
    {
        Table data = Data.Value;
        // A word the language's row lacks is taken from the fallback row. When the fallback code
        // itself has no row, such a word falls through to its own key.
        data.Texts.TryGetValue(data.Fallback, out IReadOnlyDictionary<string, string>? back);
        IReadOnlyDictionary<string, string> row = data.Texts.TryGetValue(Language(tag), out IReadOnlyDictionary<string, string>? found)
            ? found
            : back ?? new Dictionary<string, string>();
        Dictionary<string, string> merged = new(StringComparer.Ordinal);
        // Only keys listed in the table are returned; labels for other keys are ignored.
        foreach (string key in data.Keys)
        {
            // An empty label counts as unset, so a caller cannot blank out a word this way.
            merged[key] = labels is not null && labels.TryGetValue(key, out string? custom) && !string.IsNullOrEmpty(custom)
                ? custom
                : row.TryGetValue(key, out string? word) ? word
                : back is not null && back.TryGetValue(key, out string? backWord) ? backWord : key;
        }
        return merged;
    }

    /// <summary>Put values into a string's <c>{name}</c> slots; unknown slots stay as written.</summary>
    public static string Fill(string template, IReadOnlyDictionary<string, string> values)
    {
        StringBuilder builder = new();
        int index = 0;
        while (index < template.Length)
        {
            int open = template.IndexOf('{', index);
            if (open < 0)
            {
                break;
            }
            builder.Append(template, index, open - index);
            // With no closing brace after an opening one, the rest of the template is copied as
            // written.
            int close = template.IndexOf('}', open);
            if (close < 0)
            {
                index = open;
                break;
            }
            string name = template.Substring(open + 1, close - open - 1);
            // Slot names allow only letters, digits and underscores, so "{a b}" or "{}" is kept
            // literally.
            if (name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_') && values.TryGetValue(name, out string? value))
            {
                builder.Append(value);
            }
            else
            {
                builder.Append(template, open, close - open + 1);
            }
            // Text inside braces is never searched again, so "{{x}}" keeps the first "{" and looks
            // up the name "{x".
            index = close + 1;
        }
        if (index < template.Length)
        {
            builder.Append(template, index, template.Length - index);
        }
        return builder.ToString();
    }
}
