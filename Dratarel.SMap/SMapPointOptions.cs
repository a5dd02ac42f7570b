using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Options for a layer of marker points.</summary>
public sealed record SMapPointOptions()
{
    /// <summary>Cluster settings shared by the whole layer.</summary>
    public SMapCluster? Cluster { get; init; }
    /// <summary>Marker fill colour (CSS colour). Overridden by <see cref="ColorValue"/> when set.</summary>
    public string? Color { get; init; } = "#2563eb";
    /// <summary>Marker radius in pixels. Overridden by <see cref="RadiusValue"/>.</summary>
    public double Radius { get; init; } = 6;
    /// <summary>Stroke colour (CSS colour). Overridden by <see cref="StrokeColorValue"/>.</summary>
    public string? StrokeColor { get; init; } = "#ffffff";
    /// <summary>Stroke width in pixels. Overridden by <see cref="StrokeWidthValue"/>.</summary>
    public double StrokeWidth { get; init; } = 1.5;
    /// <summary>Optional sprite icon name.</summary>
    public string? Icon { get; init; }
    /// <summary>Icon scale factor for sprite icons.</summary>
    public double IconSize { get; init; } = 1;
    /// <summary>Optional text label.</summary>
    public string? Label { get; init; }
    /// <summary>Zoom factors outside <c>[minZoom, maxZoom]</c> hide the point; <c>null</c> bounds are open.</summary>
    public double? MinZoom { get; init; }
    /// <inheritdoc cref="MinZoom"/>
    public double? MaxZoom { get; init; }
    /// <summary>Stacking order for layers with overlapping features. <c>0</c> = unset.</summary>
    public int ZIndex { get; init; }
    /// <summary>Preferred screen side of the label relative to the point.</summary>
    public SMapSlot? Slot { get; init; }
    /// <summary>Hover tooltip.</summary>
    public SMapTooltip? Tooltip { get; init; }
    /// <summary>Drag settings.</summary>
    public SMapDragOptions Drag { get; init; } = new();
    /// <summary>Names which <see cref="SMapFeature.Properties"/> entry identifies this point.</summary>
    public string? IdProperty { get; init; }
    /// <summary>Hover/active style overrides.</summary>
    public IReadOnlyList<SMapState<SMapPointLook>>? States { get; init; }
    /// <summary>Convenience switch for basic hover styling.</summary>
    public bool HoverState { get; init; }
    /// <summary>Fires when the pointer moves over a feature.</summary>
    public Action<SMapFeature, SMapLayerEvent>? OnHover { get; init; }
    /// <summary>Fires on double click.</summary>
    public Action<SMapFeature, SMapLayerEvent>? OnDoubleClick { get; init; }
    /// <summary>Fires on context menu.</summary>
    public Action<SMapFeature, SMapLayerEvent>? OnContextMenu { get; init; }
    /// <summary>Builds a popup HTML string from the feature's property object. <c>null</c> (default) disables popups.</summary>
    public Func<JsonObject, string>? Popup { get; init; }
    /// <summary>Names which <see cref="SMapFeature.Properties"/> entry to sort features by; <c>null</c> = payload order.</summary>
    public string? SortProperty { get; init; }
    /// <summary>Whether labels may overlap; <c>null</c> (default) = no collision behaviour.</summary>
    public bool? AllowOverlap { get; init; }
    /// <summary>Per-point placement-priority override.</summary>
    public SMapFeatureValue<double> Priority { get; init; }
    /// <summary>Per-point label size override. Distinct from <see cref="IconSize"/>.</summary>
    public SMapFeatureValue<double> LabelSize { get; init; }
    /// <summary>Per-point fill colour — literal CSS colour string or per-feature property/expression.</summary>
    public SMapFeatureValue<string> ColorValue { get; init; }
    /// <summary>Per-point radius — number or per-feature property/expression.</summary>
    public SMapFeatureValue<double> RadiusValue { get; init; }
    /// <summary>Per-point stroke colour — literal CSS colour string or per-feature property/expression.</summary>
    public SMapFeatureValue<string> StrokeColorValue { get; init; }
    /// <summary>Per-point stroke width in pixels — number or per-feature property/expression.</summary>
    public SMapFeatureValue<double> StrokeWidthValue { get; init; }
    /// <summary>Per-point opacity (0..1) — number or per-feature property/expression.</summary>
    public SMapFeatureValue<double> Opacity { get; init; }
    /// <summary>Per-point rotation in degrees — number or per-feature property/expression.</summary>
    public SMapFeatureValue<double> Rotation { get; init; }
    /// <summary>Alignment used when <see cref="Rotation"/> is set.</summary>
    public SMapRotationAlignment RotationAlignment { get; init; }
    /// <summary>Per-point icon colour tint — literal or per-feature property/expression.</summary>
    public SMapFeatureValue<string> IconColor { get; init; }
    /// <summary>Per-feature icon name property — distinct from <see cref="Icon"/> (layer-wide single icon).
    /// <c>null</c> = use the single layer icon.</summary>
    public string? IconProperty { get; init; }
}
