using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Marker HTML element layer options. The full surface is available because markers are native in
/// the c# custom client AND real DOM next to the WebGL canvas for frame-sync on every backend.
/// </summary>
/// <param name="Html">Builds HTML from properties. THE ONLY LEVERS of markers: whether it rises above
/// others on click is CSS z-index; whether a tooltip appears on hover is
/// Tooltip/Popup.</param>
public sealed record SMapMarkerOptions(Func<JsonObject, string> Html)
{
    /// <summary>Anchor corner.</summary>
    public SMapAnchor Anchor { get; init; }

    /// <summary>Horizontal offset in pixels.</summary>
    public double OffsetX { get; init; }

    /// <summary>Vertical offset in pixels.</summary>
    public double OffsetY { get; init; }

    /// <summary>Opacity (per feature or feature-state).</summary>
    public SMapFeatureValue<double>? Opacity { get; init; }

    /// <summary>Property key to use as the feature id.</summary>
    public string? IdProperty { get; init; }

    /// <summary>
    /// CSS class name added to the marker element, so styles can target this layer's markers.
    /// </summary>
    public string? ClassName { get; init; }

    /// <summary>Rise above others on click — native = z-index (~auto on desktop, outside the WebGL
    /// canvas's stacking context so it rises above the map; alphamap/android = overlay z-index).</summary>
    public bool RiseOnHover { get; init; }

    /// <summary>
    /// Markers are hidden below this zoom; null leaves the lower bound open.
    /// </summary>
    public double? MinZoom { get; init; }

    /// <summary>
    /// Markers are hidden above this zoom; null leaves the upper bound open.
    /// </summary>
    public double? MaxZoom { get; init; }

    /// <summary>Tap handler (delivers the feature).</summary>
    public Action<SMapFeature>? OnTap { get; init; }

    /// <summary>Hover-tooltip layer — hovering marker shows it.</summary>
    public SMapTooltip? Tooltip { get; init; }

    /// <summary>Draggable marker — a Marker feature with Drag is a native point-summon.</summary>
    public SMapDragOptions? Drag { get; init; } = new SMapDragOptions();

    /// <summary>
    /// Hover handler; it receives the feature and the layer event that triggered it.
    /// </summary>
    public Action<SMapFeature, SMapLayerEvent>? OnHover { get; init; }

    /// <summary>
    /// Double-click handler; it receives the feature together with the layer event.
    /// </summary>
    public Action<SMapFeature, SMapLayerEvent>? OnDoubleClick { get; init; }

    /// <summary>
    /// Context-menu handler; it receives the feature together with the layer event, as for hover
    /// and double-click.
    /// </summary>
    public Action<SMapFeature, SMapLayerEvent>? OnContextMenu { get; init; }

    /// <summary>
    /// Paint hover/selected FEATURE-STATES in the properties passed to Html (parity+ — "hover
    /// innerHTML change": Html depends on feature-state now, not just property). Html(properties) —
    /// hover/selected merge into the properties (hover/selected keys). A marker is a feature too:
    /// props.hover/selected are set; Html can use them like trigger. Custom Html as-is (user code).
    /// </summary>
    public bool HoverState { get; init; }

    /// <summary>
    /// A popup dialog opened when clicking a marker (mobile: fullscreen compat shim, Popup.kt —
    /// native = a hovering div button, canvas/custom = HTML overlay with actual measurement).
    /// </summary>
    public Func<JsonObject, string>? Popup { get; init; }

    /// <summary>Fills marker HTML from a {property} template (copy it and replace it).</summary>
    public static Func<JsonObject, string> Template(string template) =>
        p => SMapNativeCommands.Fill(template, p, true);
}
