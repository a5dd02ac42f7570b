namespace Dratarel.SMap;

/// <summary>The settings of the plan editing panel.</summary>
public sealed class SMapPlanPanelOptions
{
    /// <summary>A copy of the options, so one build can be varied without changing a caller's own options.</summary>
    public SMapPlanPanelOptions Copy() => (SMapPlanPanelOptions)this.MemberwiseClone();

    /// <summary>The user-facing words of the editing panel — the ones that differ.</summary>
    public IReadOnlyDictionary<string, string> Labels { get; set; } = new Dictionary<string, string>();

    /// <summary>Which language tag the panel's editing words are chosen by (<c>"en"</c>, <c>"sv-SE"</c> …).</summary>
    public string? Language { get; set; }

    /// <summary>How wide the panel is.</summary>
    public double Width { get; set; } = 320;

    /// <summary>How tall the panel is.</summary>
    public double Height { get; set; } = 420;

    /// <summary>The colours the panel's drawing and its legend repeat.</summary>
    public IReadOnlyList<string>? Colors { get; set; }

    /// <summary>Which corner the panel's own button is pinned to.</summary>
    public SMapToolPosition Position { get; set; }

    /// <summary>The name the panel's toolbar button and the page's own code use for it.</summary>
    public string? ToolId { get; set; }
}
