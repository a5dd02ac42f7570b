/*
 * Thirteen plan edit kinds, numbered 0 to 12 in declared order.
 */
namespace Dratarel.SMap;

public enum SMapPlanEditKind
{
    Set,
    Recost,
    Resequence,
    Move,
    Remove,
    Insert,
    Refine,
    Undo,
    Redo,
    Lock,
    Choices,
    Error,
    Preview,
}
