using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Options for SMapView.AddWmtsLayer().</summary>
public sealed record SMapWmtsLayerOptions
{
  /// <summary>A WMTS service URL template containing {TileMatrixSet}, {TileMatrix}, {TileRow},
  /// {TileCol} and optionally {Style}, -or- a URL to a capabilities XML document.</summary>
  public string? Url { get; init; }

  /// <summary>A WMTS service URL to a capabilities XML document. Provide <see cref="Url"/> or this.</summary>
  public string? Capabilities { get; init; }

  /// <summary>Encoding of tiles ['rest' | 'kvp']. Ignored with capabilities.</summary>
  public string? Encoding { get; init; }

  /// <summary>Layer name to use from capabilities. Optional. Ignored without capabilities.</summary>
  public string? Layer { get; init; }

  /// <summary>Tile matrix set to use from capabilities. Optional. Ignored without capabilities.</summary>
  public string? TileMatrixSet { get; init; }

  /// <summary>Style name. Optional. Overrides capabilities when used with capabilities.</summary>
  public string? Style { get; init; }

  /// <summary>Image format. Optional. Overrides capabilities when used with capabilities.</summary>
  public string? Format { get; init; }

  /// <inheritdoc cref="SMapSourceOptions.Attribution"/>
  public string? Attribution { get; init; }

  /// <summary>The slot to draw in. Ignored with <see cref="Before"/>.</summary>
  public SMapSlot? Slot { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.Opacity"/>
  public double? Opacity { get; init; }

  /// <summary>Id of an existing layer to insert this one before.</summary>
  public string? Before { get; init; }

  /// <summary>Relative ordering within the slot.</summary>
  public double? ZIndex { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.MinZoom"/>
  public double? MinZoom { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.MaxZoom"/>
  public double? MaxZoom { get; init; }

  /// <summary>The JSON form sent to the browser.</summary>
  public JsonObject ToJson()
  {
    // At least one source is needed; both may be set, and both are then written, leaving the
    // browser side to choose.
    if (Url == null && Capabilities == null)
      throw new SMapException(SMapErrorKind.InvalidArgument,
        "a WMTS layer needs Url or Capabilities");
    var o = new JsonObject();
    // Only non-null settings are written, so an omitted option stays absent in the JSON rather
    // than being sent as null.
    if (Url != null) o["url"] = Url;
    if (Capabilities != null) o["capabilities"] = Capabilities;
    if (Encoding != null) o["encoding"] = Encoding;
    if (Layer != null) o["layer"] = Layer;
    if (TileMatrixSet != null) o["tileMatrixSet"] = TileMatrixSet;
    if (Style != null) o["style"] = Style;
    if (Format != null) o["format"] = Format;
    // Drawing order, opacity and zoom range are written by the shared helper so that all layer
    // types use the same keys.
    SMapRasterLayerOptions.Common(o, Attribution, Slot, Before, ZIndex, Opacity, MinZoom, MaxZoom);
    return o;
  }
}

/// <summary>Options for SMapView.AddVectorTiles().</summary>
public sealed record SMapVectorTilesOptions
{
  /// <summary>Tile URL templates ({z}/{x}/{y}) for an MVT service.
  /// Provide one of <see cref="Tiles"/>, <see cref="Url"/>, <see cref="PmTiles"/>.</summary>
  public IList<string>? Tiles { get; init; }

  /// <summary>URL to an MVT tile service or TileJSON. Provide one of Tiles, Url, PmTiles.</summary>
  public string? Url { get; init; }

  /// <summary>URL to a PMTiles archive. Provide one of Tiles, Url, PmTiles.</summary>
  public string? PmTiles { get; init; }

  /// <summary>Source layers in the MVT schema to render.</summary>
  public IList<JsonObject>? Layers { get; init; }

  /// <inheritdoc cref="SMapSourceOptions.Attribution"/>
  public string? Attribution { get; init; }

  /// <summary>The slot to draw in. Ignored with <see cref="Before"/>.</summary>
  public SMapSlot? Slot { get; init; }

  /// <summary>Id of an existing layer to insert this one before.</summary>
  public string? Before { get; init; }

  /// <summary>Relative ordering within the slot.</summary>
  public double? ZIndex { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.MinZoom"/>
  public double? MinZoom { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.MaxZoom"/>
  public double? MaxZoom { get; init; }

  /// <summary>The bbox of tiles [west, south, east, north].</summary>
  public IList<double>? Bounds { get; init; }

  /// <summary>The JSON form sent to the browser.</summary>
  public JsonObject ToJson()
  {
    // Exactly one source must be set. An empty Tiles list counts as absent, so Tiles = [] with Url
    // set passes; Tiles = ["a"] with Url set, or nothing set at all, throws.
    if (((Tiles is { Count: > 0 }) ? 1 : 0) + (Url != null ? 1 : 0) + (PmTiles != null ? 1 : 0) != 1)
      throw new SMapException(SMapErrorKind.InvalidArgument,
        "vector tiles need exactly one of Tiles, Url or PmTiles");
    var o = new JsonObject();
    // The same non-empty test as the check above, so an empty Tiles list is never sent as "tiles".
    if (Tiles is { Count: > 0 })
      o["tiles"] = SMapRasterLayerOptions.Strings(Tiles);
    if (Url != null) o["url"] = Url;
    if (PmTiles != null) o["pmtiles"] = PmTiles;
    if (Layers != null)
      o["layers"] = new JsonArray(Layers.Select(l => (JsonNode?)l.DeepClone()).ToArray());
    // Opacity is passed as null because vector tiles take no opacity setting here; Bounds is
    // passed only by this layer type.
    SMapRasterLayerOptions.Common(o, Attribution, Slot, Before, ZIndex, null, MinZoom, MaxZoom, Bounds);
    return o;
  }
}

/// <summary>Options for SMapView.AddArcGisLayer().</summary>
public sealed record SMapArcGisLayerOptions
{
  /// <summary>ArcGIS map server URL, e.g. «https://sampleserver6.arcgisonline.com/arcgis/rest/services/
  /// Sync/WorldTimeZones/MapServer».</summary>
  public required string Url { get; init; }

  /// <summary>ArcGIS layers to include. Optional.</summary>
  public IList<JsonObject>? Layers { get; init; }

  /// <inheritdoc cref="SMapSourceOptions.Attribution"/>
  public string? Attribution { get; init; }

  /// <summary>The slot to draw in. Ignored with <see cref="Before"/>.</summary>
  public SMapSlot? Slot { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.Opacity"/>
  public double? Opacity { get; init; }

  /// <summary>Id of an existing layer to insert this one before.</summary>
  public string? Before { get; init; }

  /// <summary>Relative ordering within the slot.</summary>
  public double? ZIndex { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.MinZoom"/>
  public double? MinZoom { get; init; }

  /// <inheritdoc cref="SMapRasterLayerOptions.MaxZoom"/>
  public double? MaxZoom { get; init; }

  /// <summary>The JSON form sent to the browser.</summary>
  public JsonObject ToJson()
  {
    // Url is required by the record, so unlike the other layer types there is no source check
    // before building the JSON.
    var o = new JsonObject { ["url"] = Url };
    if (Layers != null)
      o["layers"] = new JsonArray(Layers.Select(l => (JsonNode?)l.DeepClone()).ToArray());
    SMapRasterLayerOptions.Common(o, Attribution, Slot, Before, ZIndex, Opacity, MinZoom, MaxZoom);
    return o;
  }
}
