using System;
using System.Net.Http;

namespace Dratarel.SMap;

public static class SMapStyles
{
    /// <summary>
    /// These names are the URL path segments; Parse matches them case-insensitively.
    /// </summary>
    public static string Name(this SMapStyle style) => style switch {
        SMapStyle.Light => "light",
        SMapStyle.White => "white",
        SMapStyle.Grayscale => "grayscale",
        SMapStyle.Dark => "dark",
        SMapStyle.Black => "black",
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };

    public static bool IsDark(this SMapStyle style) => style is SMapStyle.Dark or SMapStyle.Black;

    public static readonly SMapStyle[] All =
        [SMapStyle.Light, SMapStyle.White, SMapStyle.Grayscale, SMapStyle.Dark, SMapStyle.Black];

    public static SMapStyle? Parse(string? name)
    {
        // The name is trimmed and compared ignoring case, so " Dark " gives Dark; null or unknown
        // names give null.
        foreach (var s in All)
            if (string.Equals(s.Name(), name?.Trim(), StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }
}
