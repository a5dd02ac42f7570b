using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Configuration for a polygon (including extruded building) layer.
/// </summary>
/// <remarks>
/// This type is the <b>common baseline</b> of the polygon look.
/// </remarks>
public sealed record SMapPolygonOptions
{
    /// <summary>
    /// Fill color.
    /// Default #2563eb
    /// </summary>
    public string? Fill { get; init; } = "#2563eb";

    /// <summary>
    /// Fill opacity.
    /// </summary>
    public double? Opacity { get; init; }

    /// <summary>
    /// Outline color.
    /// </summary>
    public string? Outline { get; init; }

    /// <summary>
    /// Outline width.
    /// Default 1.5
    /// </summary>
    public double OutlineWidth { get; init; } = 1.5;

    /// <summary>3D building extrusion; null = flat 2D polygon.</summary>
    public SMapExtrude? Extrude { get; init; }

    /// <summary>Lower zoom bound.</summary>
    public double? MinZoom { get; init; }

    /// <summary>Upper zoom bound.</summary>
    public double? MaxZoom { get; init; }

    /// <summary>Declared stacking order within the layer group; higher is drawn
    /// later.</summary>
    public int ZIndex { get; init; }

    /// <summary>Layer group — see <see cref="SMapSlot"/>.</summary>
    public SMapSlot? Slot { get; init; }

    /// <summary>Links this layer to an indoor floor. Null = standalone.</summary>
    public SMapIndoorRef? Indoor { get; init; }

    /// <summary>Tooltip shown when the cursor hovers a feature.</summary>
    public SMapTooltip? Tooltip { get; init; }

    /// <summary>Name of the id property on each feature.</summary>
    public string? IdProperty { get; init; }

    /// <summary>
    /// Ordered states applied to the layer's features.
    /// </summary>
    public IReadOnlyList<SMapState<SMapPolygonLook>>? States { get; init; }

    /// <summary>
    /// Enable the built-in <b>hover state</b>.
    /// </summary>
    public bool HoverState { get; init; }

    /// <summary>Optional event hook for hovering a feature.</summary>
    public System.Action<SMapFeature, SMapLayerEvent>? OnHover { get; init; }

    /// <summary>Optional event hook for double-clicking a feature.</summary>
    public System.Action<SMapFeature, SMapLayerEvent>? OnDoubleClick { get; init; }

    /// <summary>Optional event hook for the context menu on a feature.</summary>
    public System.Action<SMapFeature, SMapLayerEvent>? OnContextMenu { get; init; }

    /// <summary>
    /// Returns the popup HTML for a feature's properties.
    /// </summary>
    public Func<JsonObject, string>? Popup { get; init; }

    /// <summary>Optional feature property used to order polygons.</summary>
    public string? SortProperty { get; init; }

    // --- Data-driven property expressions ---

    /// <summary>Per-feature fill color. Overrides <see cref="Fill"/>.</summary>
    public SMapFeatureValue<string>? FillValue { get; init; }

    /// <summary>Per-feature fill opacity. Overrides <see cref="Opacity"/>.</summary>
    public SMapFeatureValue<double>? OpacityValue { get; init; }

    /// <summary>Per-feature outline color. Overrides <see cref="Outline"/>.</summary>
    public SMapFeatureValue<string>? OutlineValue { get; init; }

    /// <summary>Per-feature outline width. Overrides <see cref="OutlineWidth"/>.</summary>
    public SMapFeatureValue<double>? OutlineWidthValue { get; init; }

    /// <summary>
    /// Per-feature outline dash pattern, expressed as on/off lengths
    /// (e.g. <c>[4, 3]</c> = 4px dash, 3px gap).
    /// </summary>
    public SMapFeatureValue<System.Collections.Generic.IReadOnlyList<double>>? OutlineDash { get; init; }
}
