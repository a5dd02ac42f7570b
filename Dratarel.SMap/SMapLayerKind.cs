/*
 * Four layer kinds. Points and Polygons match the tile-source contract's draw kinds; Style is not
 * among them.
 */
namespace Dratarel.SMap;

/// <summary>What kind of features a tile layer draws.</summary>
public enum SMapLayerKind
{
    /// <summary>stops, orders, devices, sites: points.</summary>
    Points,
    Lines,
    /// <summary>regions, zones: polygons.</summary>
    Polygons,
    Style,
}
