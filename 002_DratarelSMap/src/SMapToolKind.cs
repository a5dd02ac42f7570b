/*
 * Four corner controls, numbered 0 to 3 in declared order.
 */
namespace Dratarel.SMap;

/// <summary>A corner control - compass, zoom, scale, or locate.</summary>
public enum SMapToolKind
{
    Compass,
    Zoom,
    Scale,
    Locate,
}
