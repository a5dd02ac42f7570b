/*
 * Seven basemap styles. The declared order fixes their integer values, from Light at 0.
 */
namespace Dratarel.SMap;

/// <summary>The named basemap styles.</summary>
/// <remarks>
/// Light is first with value 0, so a default SMapStyle is Light.
/// </remarks>
public enum SMapStyle
{
    Light,
    White,
    Grayscale,
    Dark,
    Black,
    Navigation,
    /// <summary>The night face of the navigation style.</summary>
    NavigationNight,
}
