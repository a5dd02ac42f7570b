/*
 * Four basemap slots, numbered 0 to 3 from Bottom to Top.
 */
namespace Dratarel.SMap;

/// <summary>Which of the basemap's slots a layer joins.</summary>
/// <remarks>
/// Implicit values rise in declared order from Bottom at 0, so keep the order when adding slots.
/// </remarks>
public enum SMapSlot
{
    Bottom,
    Roads,
    Labels,
    Top,
}
