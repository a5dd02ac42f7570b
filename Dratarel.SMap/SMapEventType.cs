/*
 * Eight event kinds. The declared order fixes their integer values, starting at 0.
 */
namespace Dratarel.SMap;

/// <summary>Which interaction produced a map event.</summary>
public enum SMapEventType
{
    Move,
    MoveEnd,
    ZoomEnd,
    Click,
    DoubleClick,
    ContextMenu,
    MouseMove,
    Unavailable,
}
