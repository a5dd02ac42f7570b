/*
 * Maps the four stack slots to and from the lowercase names the page uses. Name throws for a value
 * outside the four, while Parse returns null for an unknown or differently cased string, so the
 * two match only on the exact lowercase names.
 */
namespace Dratarel.SMap;

public static class SMapSlots
{
    /// <summary>The stack slot as the page names it (<c>bottom</c>, <c>roads</c>, <c>labels</c>, <c>top</c>); throws when it is not a slot.</summary>
    /// <remarks>
    /// These names are the config keys that Parse accepts back; the two switches must stay in step.
    /// </remarks>
    public static string Name(this SMapSlot slot) => slot switch
    {
        SMapSlot.Bottom => "bottom",
        SMapSlot.Roads => "roads",
        SMapSlot.Labels => "labels",
        SMapSlot.Top => "top",
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    /// <summary><see cref="Name"/> the other way round; <c>null</c> for anything that is not one.</summary>
    public static SMapSlot? Parse(string? name) => name switch
    {
        "bottom" => SMapSlot.Bottom,
        "roads" => SMapSlot.Roads,
        "labels" => SMapSlot.Labels,
        "top" => SMapSlot.Top,
        _ => null,
    };
}
