using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;

using SPath = System.IO.Path;

namespace Dratarel.SMap;

// --- Base Imagery and Terrain types  -------------------------------------------------------------------------------

#region SMapBaseImagery
/// <summary>
/// An immutable configuration for base layer imagery/tiles.
/// </summary>
/// <param name="Tiles">List of URLs. May include tokens: "{z}", "{x}", "{y}", "{s}", "{r}"</param>
public sealed record SMapBaseImagery(
    IReadOnlyList<string> Tiles
) {
    /// <summary>Default 256</summary>
    public double   TileSize    { get; init; } = 256d;
    /// <summary>If null, use map setup</summary>
    public double?  MinZoom     { get; init; } = null;
    /// <summary>If null, use map setup</summary>
    public double?  MaxZoom     { get; init; } = null;
    /// <summary>Optional attribution html</summary>
    public string?  Attribution { get; init; } = null;
    /// <summary>Default false. True for Y flipped tiles</summary>
    public bool     Tms         { get; init; } = false;
    /// <summary>Default false. True if the tiles includes place name labels</summary>
    public bool     Labels      { get; init; } = false;
}
#endregion /* SMapBaseImagery */

#region SMapTerrain
/// <summary>
/// An immutable configuration for a terrain DEM (Digital Elevation Map) configuration.
/// </summary>
/// <param name="Tiles">List of URLs. May include tokens: "{z}", "{x}", "{y}", "{s}", "{r}"</param>
public sealed record SMapTerrain(
    IReadOnlyList<string> Tiles
) {
    /// <summary>"mapbox" for MB RGB decoding. "terrarium" for Terrarium encoding. Default is "terrarium"</summary>
    public string   Encoding              { get; init; } = "terrarium";
    /// <summary>Default 256</summary>
    public double   TileSize              { get; init; } = 256d;
    /// <summary>Default 15</summary>
    public double   MaxZoom               { get; init; } = 15d;
    /// <summary>Optional attribution html</summary>
    public string?  Attribution           { get; init; } = null;
    /// <summary>Default true. Set false to disable native hillshade and e.g. use relief layer instead</summary>
    public bool     Hillshade             { get; init; } = true;
    /// <summary>Default 0.35, strength of native hillshade</summary>
    public double   HillshadeExaggeration { get; init; } = 0.35;
}
#endregion /* SMapTerrain */

#region SMapGoogleBase
/// <summary>
/// An immutable configuration for a Google base layer instance
/// </summary>
public sealed record SMapGoogleBase {
    /// <summary>
    /// All members default to null or false, so a plain new instance carries no session, key or
    /// tile source; the record enforces no required members.
    /// </summary>
    public string?   Session  { get; init; } = null;
    /// <summary>
    /// This value takes part in the generated Equals, GetHashCode and ToString, so it appears in
    /// logs of the whole record.
    /// </summary>
    public string?   Key      { get; init; } = null;
    /// <summary>
    /// This is a single string, unlike the Tiles lists of the other two records.
    /// </summary>
    public string?   Tiles    { get; init; } = null;
    public string?   Viewport { get; init; } = null;
    /// <summary>
    /// The default of 22 is not nullable and differs from the terrain default of 15.
    /// </summary>
    public double    MaxZoom  { get; init; } = 22d;
    public bool      Labels   { get; init; } = false;
    /// <summary>
    /// Record equality compares this delegate by target and method, so two instances built with
    /// separate lambdas can compare unequal even when every other value matches.
    /// </summary>
    public Action?   OnFail   { get; init; } = null;
}
#endregion /* SMapGoogleBase */
