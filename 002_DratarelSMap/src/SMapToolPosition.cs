/*
 * Four corners, None and Toolbar. Traffic config rejects both None and Toolbar.
 */
namespace Dratarel.SMap;

/// <summary>Where a control sits - a corner of the map, nowhere, or in the toolbar.</summary>
public enum SMapToolPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    None,
    Toolbar,
}
