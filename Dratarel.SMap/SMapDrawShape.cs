/*
 * Five draw shapes. The declared order fixes their integer values, starting at 0.
 */
namespace Dratarel.SMap;

/// <summary>The shape a draw mode creates.</summary>
public enum SMapDrawShape
{
    Polygon,
    Rectangle,
    Circle,
    Line,
    Point,
}
