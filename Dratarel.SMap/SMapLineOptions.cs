/*
 * Describes a line layer as a record with init-only properties: plain paint values with defaults,
 * zoom range, label, tooltip and state looks, event callbacks, and separate nullable per-feature
 * forms of several paint settings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

// =====================================================================
// Layer options + types
// =====================================================================

/// <summary>Options for a <c>"line"</c> layer.</summary>
public sealed record SMapLineOptions
{
    /// <summary>
    /// A plain hex string default; ColorValue is a separate SMapFeatureValue&lt;string&gt; property
    /// that stays null unless set.
    /// </summary>
    public string Color { get; init; } = "#2563eb";
    public double Width { get; init; } = 4;
    /// <summary>
    /// Null by default, so a layer that never sets it carries no dash list.
    /// </summary>
    public IReadOnlyList<double>? Dash { get; init; }
    public double Opacity { get; init; } = 1;
    /// <summary>
    /// Both zoom bounds are nullable and start unset.
    /// </summary>
    public double? MinZoom { get; init; }
    public double? MaxZoom { get; init; }
    public int ZIndex { get; init; }
    public SMapSlot? Slot { get; init; }

    public string? Label { get; init; }
    public double LabelSpacing { get; init; } = 250;
    /// <summary>
    /// Nullable yet starting with a hex default, so it is null only when set to null explicitly.
    /// </summary>
    public string? LabelColor { get; init; } = "#1f2937";

    public SMapTooltip? Tooltip { get; init; }
    public string? IdProperty { get; init; }
    public IReadOnlyList<SMapState<SMapLineLook>>? States { get; init; }
    public bool HoverState { get; init; }

    /// <summary>
    /// Each callback receives the feature and the layer event, and is null unless assigned.
    /// </summary>
    public Action<SMapFeature, SMapLayerEvent>? OnHover { get; init; }
    public Action<SMapFeature, SMapLayerEvent>? OnDoubleClick { get; init; }
    public Action<SMapFeature, SMapLayerEvent>? OnContextMenu { get; init; }
    public Func<JsonObject, string>? Popup { get; init; }

    public string? SortProperty { get; init; }

    // ---- line-specific -------------------------------------------------

    public bool? AllowOverlap { get; init; }
    public SMapFeatureValue<double>? Priority { get; init; }
    public SMapFeatureValue<double>? LabelSize { get; init; }
    public SMapFeatureValue<string>? ColorValue { get; init; }
    public SMapFeatureValue<double>? WidthValue { get; init; }
    public SMapFeatureValue<double>? OpacityValue { get; init; }
    public SMapFeatureValue<IReadOnlyList<double>>? DashValue { get; init; }

    /// <summary>Arrowhead options for the line.</summary>
    public SMapLineArrows? Arrows { get; init; }
}
