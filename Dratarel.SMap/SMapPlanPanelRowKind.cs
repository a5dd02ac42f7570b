/*
 * Eighteen plan panel row kinds, numbered 0 to 17 in declared order. Reordering them changes their
 * stored integer values.
 */
namespace Dratarel.SMap;

/// <remarks>
/// Members take implicit values from 0 in declared order, so inserting or reordering renumbers
/// every later kind.
/// </remarks>
public enum SMapPlanPanelRowKind
{
    Error,
    Note,
    TotalTitle,
    Total,
    Pending,
    PreviewTitle,
    Preview,
    RouteHeader,
    RouteTotals,
    RouteViolation,
    Stop,
    EmptyRoute,
    UnassignedHeader,
    Job,
    ChoicesHeader,
    NotPlaced,
    Choice,
    CloseChoices,
}
