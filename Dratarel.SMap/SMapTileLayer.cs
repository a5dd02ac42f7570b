/*
 * Describes tile layers: the options for a vector layer and for a raster source, the feature
 * record reported on clicks and hovers, and a handle for a layer already on the map. The handle
 * holds no map state of its own. It keeps the layer id and four delegates given by whoever created
 * it, and each method simply forwards that id, plus any argument, to the matching delegate.
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Dratarel.SMap;

/// <summary>
/// Options for a vector tile layer.
/// </summary>
public sealed class SMapTileLayerOptions
{
    /// <summary>The tile endpoint.</summary>
    public required string Tiles { get; init; }

    /// <summary>The kind of layer.</summary>
    public string Kind { get; init; }

    /// <summary>The source layer inside the tiles.</summary>
    public string SourceLayer { get; init; }

    /// <summary>Feature property to promote to the feature id (<c>promoteId</c>); null leaves the feature id to the source.</summary>
    public string PromoteId { get; init; }

    /// <summary>MapLibre layer styling.</summary>
    public JsonObject Style { get; init; }

    /// <summary>How points draw.</summary>
    public SMapPointOptions Points { get; init; }

    /// <summary>How lines draw.</summary>
    public SMapLineOptions Lines { get; init; }

    /// <summary>How polygons draw.</summary>
    public SMapPolygonOptions Polygons { get; init; }

    /// <summary>A fixed token.</summary>
    public string Token { get; init; }

    /// <summary>Supplies a token when asked.</summary>
    public Func<Task<string>> GetToken { get; init; }

    /// <summary>Called when a feature is clicked.</summary>
    public Action<SMapTileFeature> OnClick { get; init; }

    /// <summary>Called when a feature is hovered.</summary>
    public Action<SMapTileFeature> OnHover { get; init; }
}

/// <summary>A feature of a tile layer: the layer and feature the page reported.</summary>
/// <param name="LayerId">The id of the layer.</param>
/// <param name="Id">The feature's id, or <c>null</c> for a feature with none.</param>
/// <param name="Properties">The feature's attributes.</param>
/// <param name="Longitude">Where the user pointed.</param>
/// <param name="Latitude">Where the user pointed.</param>
public sealed record SMapTileFeature(string LayerId, System.Text.Json.Nodes.JsonNode Id, System.Text.Json.Nodes.JsonObject Properties,
                                     double? Longitude, double? Latitude);

/// <summary>A raster tile source, and how one draws.</summary>
public sealed class SMapRasterSourceOptions
{
    /// <summary>A raster source URL, e.g. <c>mapbox://mapbox.satellite</c>.</summary>
    public required string Source { get; init; }

    /// <summary>0 to 1.</summary>
    public double? Opacity { get; init; }

    /// <summary>Zoom the layer shows from.</summary>
    public double? MinZoom { get; init; }

    /// <summary>Zoom the layer shows up to.</summary>
    public double? MaxZoom { get; init; }
}

/// <summary>
/// One tile layer's handle: updating its filter, refreshing, hiding or removing it.
/// </summary>
public sealed class SMapTileLayer
{
    /// <summary>
    /// The four delegates are stored as given, so a null one makes its method throw
    /// NullReferenceException when called.
    /// </summary>
    private readonly Action<string> remove;
    private readonly Action<string> refresh;
    /// <summary>
    /// The filter expression is passed through untouched, and the handle does not validate it.
    /// </summary>
    private readonly Action<string, JsonNode> filter;
    private readonly Action<string, bool> visible;

    /// <summary>
    /// Neither the id nor the delegates are checked, and every call forwards this same id, so a
    /// handle built with another id acts on that other layer.
    /// </summary>
    public SMapTileLayer(string id, Action<string> remove, Action<string> refresh, Action<string, JsonNode> filter,
                         Action<string, bool> visible)
    {
        Id = id;
        this.remove = remove;
        this.refresh = refresh;
        this.filter = filter;
        this.visible = visible;
    }

    /// <summary>The id the layer was added under.</summary>
    public string Id { get; }

    /// <summary>Take the layer off the map.</summary>
    public void Remove() => remove(Id);

    /// <summary>Fetch the layer's tiles again.</summary>
    public void Refresh() => refresh(Id);

    /// <summary>
    /// Replace the filter by raw JSON, e.g. <c>["==", ["get","ContractId"], "12345"]</c>.
    /// </summary>
    public void SetFilter(JsonNode filterExpression) => filter(Id, filterExpression);

    /// <summary>Show or hide the layer.</summary>
    public void SetVisible(bool shown) => visible(Id, shown);
}
