namespace Dratarel.SMap;

/// <summary>
/// Members take implicit values from 0 in declared order, so inserting or reordering renumbers
/// every later kind.
/// </summary>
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
