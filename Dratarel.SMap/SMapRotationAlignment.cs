/*
 * Two alignment targets: Map is 0 and Viewport is 1.
 */
namespace Dratarel.SMap;

/// <summary>What a rotated element's alignment follows - the map or the viewport.</summary>
/// <remarks>
/// Map is first with implicit value 0, so it is the default alignment.
/// </remarks>
public enum SMapRotationAlignment
{
    Map,
    Viewport,
}
