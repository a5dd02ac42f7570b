/*
 * Three encodings, Mvt, Mlt and Auto, matching the contract's encodings list.
 */
namespace Dratarel.SMap;

/// <summary>Which delivery encoding a tile layer's URL asks for.</summary>
public enum SMapTileEncoding
{
    Mvt,
    Mlt,
    Auto,
}
