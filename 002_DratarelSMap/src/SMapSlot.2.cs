namespace Dratarel.SMap;

/// <summary>
/// Implicit values rise in declared order from Bottom at 0, so keep the order when adding slots.
/// </summary>
public enum SMapSlot
{
    Bottom,

    Roads,

    Labels,

    Top,
}
