/*
 * Names the seven base-map styles for the wire and back. All fixes their order, Name gives each
 * its lowercase, hyphenated wire name, IsDark marks three of them, and Parse finds a style by
 * testing every entry of All against the trimmed input.
 */
namespace Dratarel.SMap;

/// <summary>
/// The base-map styles and the names the wire uses for them, kept in one place.
/// </summary>
public static class SMapStyles
{
    /// <summary>
    /// Every style, in order: Light, White, Grayscale, Dark, Black, Navigation, NavigationNight.
    /// </summary>
    public static readonly SMapStyle[] All =
    [
        SMapStyle.Light, SMapStyle.White, SMapStyle.Grayscale, SMapStyle.Dark, SMapStyle.Black,
        SMapStyle.Navigation, SMapStyle.NavigationNight,
    ];

    /// <summary>The name the wire uses (<c>setStyle</c>, the config's <c>style</c>).</summary>
    public static string Name(this SMapStyle style) => style switch
    {
        SMapStyle.Light => "light",
        SMapStyle.White => "white",
        SMapStyle.Grayscale => "grayscale",
        SMapStyle.Dark => "dark",
        SMapStyle.Black => "black",
        SMapStyle.Navigation => "navigation",
        SMapStyle.NavigationNight => "navigation-night",
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };

    /// <summary>
    /// Whether the style's own background is dark: <see cref="SMapStyle.Dark"/>, <see cref="SMapStyle.Black"/>
    /// and <see cref="SMapStyle.NavigationNight"/>.
    /// </summary>
    public static bool IsDark(this SMapStyle style) => style is SMapStyle.Dark or SMapStyle.Black or SMapStyle.NavigationNight;

    /// <summary><see cref="Name"/> the other way round, trimmed and case-insensitive; <c>null</c> for anything that is not one.</summary>
    public static SMapStyle? Parse(string name)
    {
        // This is a linear scan, so only styles listed in All can be parsed; e.g. "
        // NAVIGATION-NIGHT " trims and matches navigation-night case-insensitively.
        foreach (SMapStyle s in All)
        {
            // A null name stays null after ?.Trim() and equals no style name, so null input falls
            // through to return null.
            if (string.Equals(s.Name(), name?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
        }

        return null;
    }
}
