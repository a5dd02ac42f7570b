/*
 * Nine anchor points. Their declared order fixes their integer values.
 */
namespace Dratarel.SMap;

/// <summary>Which point of the marker's box sits on the marker's geographical position.</summary>
public enum SMapAnchor
{
    Center,
    Top,
    Bottom,
    Left,
    Right,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
