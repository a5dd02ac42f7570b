namespace Dratarel.SMap;

/// <summary>
/// Top is 0 and the default, and members are numbered in declared order.
/// </summary>
public enum SMapTooltipDirection
{
    Top,

    Bottom,

    Left,

    Right,
}
