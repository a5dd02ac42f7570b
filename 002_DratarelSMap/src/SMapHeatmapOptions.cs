/*
 * Heatmap layer settings as an immutable record: Radius, Intensity and Opacity default to 20, 1
 * and 0.8, ZIndex to 0, and every nullable member stays null unless set in an initializer.
 */
namespace Dratarel.SMap;

/// <summary>
/// Heatmap layer options: weight, radius, intensity, opacity and the
/// gradient colors.
/// </summary>
public sealed record SMapHeatmapOptions
{
    public SMapValue? Weight { get; init; }
    public double Radius { get; init; } = 20;
    public double Intensity { get; init; } = 1;
    public double Opacity { get; init; } = 0.8;
    public IReadOnlyList<string>? Colors { get; init; }
    public double? MinZoom { get; init; }
    public double? MaxZoom { get; init; }
    public int ZIndex { get; init; }
    public SMapSlot? Slot { get; init; }
    public SMapIndoorRef? Indoor { get; init; }
    public double? Blur { get; init; }
    public double? MinOpacity { get; init; }
}
