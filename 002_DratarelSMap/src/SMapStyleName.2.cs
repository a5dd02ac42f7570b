using System;
using System.Text.RegularExpressions;

namespace Dratarel.SMap;

public static class SMapStyleName
{
    /// <summary>
    /// The id must be a single URL path segment, so it cannot add '/' or '..' to the style URL.
    /// </summary>
    static readonly Regex Id = new("^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant);

    /// <summary>Custom:&lt;id&gt;, the editor's indirection notation.</summary>
    public const string CustomPrefix = "custom:";

    /// <summary>The editor notation of custom style id, rejected when empty or not a path
    /// segment.</summary>
    public static string Custom(string id)
    {
        if (string.IsNullOrEmpty(id) || !Id.IsMatch(id))
            throw new SMapException(SMapErrorKind.InvalidArgument,
                "a custom style id is letters, digits, '_' and '-' only: " + id);
        return CustomPrefix + id;
    }

    /// <summary>The id of a custom:&lt;id&gt; name, or null when the name is not custom (no
    /// validation).</summary>
    public static string? CustomId(string name) =>
        name.StartsWith(CustomPrefix, StringComparison.Ordinal) ? name[CustomPrefix.Length..] : null;

    public static bool IsCustom(string? name) =>
        name is not null && name.StartsWith(CustomPrefix, StringComparison.Ordinal);

    /// <summary>The normalised name of style (trimmed, known names lower-cased, custom:&lt;id&gt;
    /// preserved with its validated id), or a SMapException.</summary>
    public static string Normalize(string? style)
    {
        string s = (style ?? "").Trim();
        // A custom name keeps its case; its id is checked here, and an invalid id throws.
        if (CustomId(s) is { } id) return Custom(id);
        // A built-in name is lower-cased, e.g. " Grayscale" becomes "grayscale".
        if (SMapStyles.Parse(s) is { } known) return known.Name();
        throw new SMapException(SMapErrorKind.InvalidArgument,
            $"unknown style \"{style}\" (light, white, grayscale, dark, black or custom:<id>)");
    }
}
