/*
 * Four tooltip directions, with Top as 0, the default value.
 */
namespace Dratarel.SMap;

/// <summary>Which way a tooltip opens from its point - above (the default), below, or beside.</summary>
public enum SMapTooltipDirection
{
    Top,
    Bottom,
    Left,
    Right,
}
