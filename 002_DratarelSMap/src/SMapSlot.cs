/*
 * Four basemap slots, numbered 0 to 3 from Bottom to Top.
 */
namespace Dratarel.SMap;

/// <summary>Which of the basemap's slots a layer joins.</summary>
public enum SMapSlot
{
    Bottom,
    Roads,
    Labels,
    Top,
}
