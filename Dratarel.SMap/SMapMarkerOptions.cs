/*
 * Holds the settings for a marker placed at each point feature. Html, and Popup when set, are
 * functions called with a feature's properties to produce markup, and Template builds such a
 * function from a string pattern. The remaining init-only members set placement, zoom range,
 * floor, tooltip, dragging and pointer callbacks. Html is supplied through the constructor, and
 * Deconstruct returns it again.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Per-feature marker coupled to a point. The same Html is used in both
/// render modes.
///
/// HTML placeholders: {property} is substituted from the feature's
/// properties; {{property}} is escaped, the right choice for user-supplied
/// marker data.
/// </summary>
public sealed record SMapMarkerOptions
{
    /// <summary>
    /// Per-feature marker template factory for AddCustomMarkers. Projects the feature's
    /// JsonObject (Feature.Properties) onto the plain <paramref name="template"/> string, with
    /// escaping enabled:
    ///
    ///   map.AddCustomMarkers("spots", data, new SMapMarkerOptions(
    ///       SMapMarkerOptions.Template("&lt;div class=\"pin\"&gt;{name}&lt;/div&gt;")));
    /// </summary>
    public static Func<JsonObject, string> Template(string template)
        => p => SMapNativeCommands.Fill(template, p, true);

    /// Required — the marker's HTML, built per feature.
    public Func<JsonObject, string> Html { get; init; }
    /// <summary>
    /// This is the only constructor, so every instance needs an Html function. It also gives Drag a
    /// default instance, which an object initializer can still replace, including with null.
    /// </summary>
    public SMapMarkerOptions(Func<JsonObject, string> Html)
    {
        this.Html = Html;
        this.Drag = new();
    }

    /// Which point of the box sits on the coordinate.
    public SMapAnchor Anchor { get; init; }

    /// Base offset from the anchor, in CSS px (positive down).
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public SMapFeatureValue<double> Opacity { get; init; }
    public SMapFeatureValue<int> ZIndex { get; init; }
    /// Which feature property becomes the provider's id (default: the feature's own id).
    public string? IdProperty { get; init; }
    /// Additional css class on the marker element.
    public string? ClassName { get; init; }
    /// Raise this marker's z-index while hovered, restore on leave.
    public bool RiseOnHover { get; init; }
    /// Indoor floor this marker belongs to.
    public SMapIndoorRef? Indoor { get; init; }
    /// <summary>
    /// Both zoom bounds are optional; leaving either unset keeps it null.
    /// </summary>
    public double? MinZoom { get; init; }
    public double? MaxZoom { get; init; }
    /// <summary>
    /// Unlike the other pointer handlers, the tap callback receives only the feature, with no
    /// SMapLayerEvent.
    /// </summary>
    public Action<SMapFeature>? OnTap { get; init; }
    /// Marker tooltip.
    public SMapTooltip? Tooltip { get; init; }
    /// Drag-to-move options.
    public SMapDragOptions? Drag { get; init; }
    /// Pointer hover enter/leave.
    public Action<SMapFeature, SMapLayerEvent>? OnHover { get; init; }
    /// Double-click.
    public Action<SMapFeature, SMapLayerEvent>? OnDoubleClick { get; init; }
    /// Right-click/long-press.
    public Action<SMapFeature, SMapLayerEvent>? OnContextMenu { get; init; }
    /// Display reflects a hover state.
    public bool HoverState { get; init; }
    /// Popup content shown for the marker, built per feature with
    /// {property} interpolation.
    public Func<JsonObject, string>? Popup { get; init; }
    /// Name of the frame that receives this marker's popup overlay.
    public string AttachTo { get; init; }
    /// <summary>
    /// Pairs with the constructor so a positional pattern such as o is SMapMarkerOptions(var html)
    /// extracts the Html function.
    /// </summary>
    public void Deconstruct(out Func<JsonObject, string> Html)
        => Html = this.Html;
}
