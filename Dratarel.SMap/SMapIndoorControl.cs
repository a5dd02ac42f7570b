/*
 * Four corners plus None. The declared order sets their integer values.
 */
namespace Dratarel.SMap;

/// <summary>Where the floor switcher sits - a corner of the map, or no control at all.</summary>
public enum SMapIndoorControl
{
    TopRight,
    TopLeft,
    BottomLeft,
    BottomRight,
    None,
    /// <summary>The page places the control itself.</summary>
    Auto,
}
