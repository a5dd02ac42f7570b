using System;

namespace Dratarel.SMap;

public static class SMapSlots
{
    /// <summary>
    /// These names are the config keys that Parse accepts back; the two switches must stay in step.
    /// </summary>
    public static string Name(this SMapSlot slot) => slot switch {
        SMapSlot.Bottom => "bottom",
        SMapSlot.Roads => "roads",
        SMapSlot.Labels => "labels",
        SMapSlot.Top => "top",
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    /// <summary>The slot named by a config key, or null.</summary>
    public static SMapSlot? Parse(string? name) => name switch {
        "bottom" => SMapSlot.Bottom,
        "roads" => SMapSlot.Roads,
        "labels" => SMapSlot.Labels,
        "top" => SMapSlot.Top,
        _ => null,
    };
}
