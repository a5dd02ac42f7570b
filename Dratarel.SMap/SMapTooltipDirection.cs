/*
 * Four tooltip directions, with Top as 0, the default value.
 */
namespace Dratarel.SMap;

/// <summary>Which way a tooltip opens from its point - above (the default), below, or beside.</summary>
/// <remarks>
/// Top is 0 and the default, and members are numbered in declared order.
/// </remarks>
public enum SMapTooltipDirection
{
    Top,
    Bottom,
    Left,
    Right,
}
