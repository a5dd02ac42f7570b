/*
 * Heatmap layer settings as an immutable record: Radius, Intensity and Opacity default to 20, 1
 * and 0.8, ZIndex to 0, and every nullable member stays null unless set in an initializer.
 */
namespace Dratarel.SMap;

/// <summary>
/// HEATMAP — density: points cluster with hotter colors, new ids (a raw read model, not Property-gated).
/// </summary>
public sealed record SMapHeatmapOptions
{
    /// <summary>
    /// Weight (density intensity) — per point. Mobile: per-FEATURE mixed into GeoJSON
    /// ["properties"]["weight"], "not"-gateable → the heat cloud follows the WebView-read read
    /// model (native too, via the same-name empty-FC command; alphamap too).
    /// </summary>
    public SMapValue? Weight { get; init; }

    /// <summary>
    /// Heat radius per point in pixels, 20 unless set; a larger radius merges nearby points into
    /// one cloud.
    /// </summary>
    public double Radius { get; init; } = 20;

    /// <summary>
    /// Density multiplier, 1 unless set; 2 doubles the heat each point adds.
    /// </summary>
    public double Intensity { get; init; } = 1;

    /// <summary>
    /// Whole-layer opacity, 0.8 unless set, so the map stays visible underneath.
    /// </summary>
    public double Opacity { get; init; } = 0.8;

    /// <summary>Heat-gradient colors (default blue → yellow → red).</summary>
    public IReadOnlyList<string>? Colors { get; init; }

    /// <summary>
    /// Heat is hidden below this zoom; null means no lower bound.
    /// </summary>
    public double? MinZoom { get; init; }

    /// <summary>
    /// Heat is hidden above this zoom; null means no upper bound.
    /// </summary>
    public double? MaxZoom { get; init; }

    /// <summary>
    /// Stacking order against other layers; it is 0 unless set.
    /// </summary>
    public int ZIndex { get; init; }

    /// <summary>Slot.</summary>
    public SMapSlot? Slot { get; init; }

    public SMapIndoorRef? Indoor { get; init; }

    /// <summary>Blur — 0 is a sharp spatial cluster, 1 is a smooth gradient.</summary>
    public double? Blur { get; init; }

    /// <summary>Minimum opacity (0…1).</summary>
    public double? MinOpacity { get; init; }
}
