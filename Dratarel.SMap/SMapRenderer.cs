/*
 * Two renderers. MapLibre is 0, so it is the default value.
 */
namespace Dratarel.SMap;

public enum SMapRenderer
{
    /// <summary>The default: MapLibre GL.</summary>
    MapLibre,
    SRender,
}
