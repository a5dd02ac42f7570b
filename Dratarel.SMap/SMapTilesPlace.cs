namespace Dratarel.SMap;

/// <summary>
/// Where a business layer or a composite is served: the tile path template with its
/// {z}/{x}/{y} placeholders, its TileJSON path, and the business layer ids it carries.
/// </summary>
public sealed record SMapTilesPlace(string Tiles, string TileJson, IReadOnlyList<string> Layers);
