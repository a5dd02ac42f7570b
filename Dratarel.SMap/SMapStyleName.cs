/*
 * Handles style names, which are either built-in or custom:id. Normalize trims the input. A name
 * with the custom: prefix goes through Custom, which checks the id against the pattern; any other
 * name is resolved by SMapStyles.Parse and returned as its wire name. A failure throws
 * SMapException of kind InvalidArgument. The prefix check is ordinal and case-sensitive, so
 * CUSTOM:x is treated as a built-in name and rejected.
 */
using System.Text.RegularExpressions;

namespace Dratarel.SMap;

/// <summary>The <c>custom:&lt;id&gt;</c> style vocabulary (the built-ins are <see cref="SMapStyles"/>).</summary>
public static class SMapStyleName
{
    public const string CustomPrefix = "custom:";

    /// <summary>
    /// Anchored at both ends so the whole id must consist of the allowed characters, and + needs at
    /// least one of them.
    /// </summary>
    private static readonly Regex Id = new("^[A-Za-z0-9_-]+\\z", RegexOptions.CultureInvariant);

    /// <param name="id">Letters, digits, <c>_</c> and <c>-</c> only.</param>
    /// <returns>The normalized style name, <c>custom:id</c>.</returns>
    public static string Custom(string id)
    {
        // For example, my-style_2 passes, while "my style" or an empty id throws.
        if (string.IsNullOrEmpty(id) || !Id.IsMatch(id))
        {
            throw new SMapException(SMapErrorKind.InvalidArgument,
                                    $"a custom style id is letters, digits, '_' and '-' only: {id}");
        }

        return CustomPrefix + id;
    }

    /// <summary><c>custom:x</c> is <c>"x"</c>; anything else is not custom, <c>null</c>.</summary>
    public static string CustomId(string name) =>
        name.StartsWith(CustomPrefix, StringComparison.Ordinal) ? name[CustomPrefix.Length..] : null;

    /// <summary>
    /// Unlike CustomId, this accepts null and does not check the id after the prefix.
    /// </summary>
    public static bool IsCustom(string name) => name != null && name.StartsWith(CustomPrefix, StringComparison.Ordinal);

    /// <summary>The wire name; throws for an unknown style or a bad custom id.</summary>
    public static string Normalize(string style)
    {
        // Null and whitespace both become empty, which matches neither the custom prefix nor a
        // built-in name and so throws.
        string s = (style ?? "").Trim();
        string custom = CustomId(s);
        // For example, " Dark " resolves to dark, custom:abc stays custom:abc, and custom: with
        // nothing after it throws from Custom.
        return custom != null ? Custom(custom)
                              : (SMapStyles.Parse(s) is { } b) ? SMapStyles.Name(b)
                                                               : throw new SMapException(SMapErrorKind.InvalidArgument,
                                                                                         $"unknown style \"{style}\" " +
                                                                                         "(light, white, grayscale, dark, black, navigation, navigation-night" +
                                                                                         " or custom:<id>)");
    }
}
