/*
 * Four corners plus None. Unlike the other corner enums, BottomLeft is 0 here.
 */
namespace Dratarel.SMap;

/// <summary>Where the reach areas' legend sits - a corner of the map, or no legend at all.</summary>
public enum SMapReachAreasLegend
{
    BottomLeft,
    TopLeft,
    TopRight,
    BottomRight,
    None,
}
