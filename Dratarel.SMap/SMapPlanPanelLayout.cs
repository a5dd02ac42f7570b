using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dratarel.SMap;

/// <summary>One painted row of the plan panel.</summary>
public sealed record SMapPlanPanelRow(
    SMapPlanPanelRowKind Kind, int A = 0, int B = 0)
{
    /// <summary>A heading row (the white band) — reorder skips it.</summary>
    public bool IsGroup =>
        Kind is SMapPlanPanelRowKind.TotalTitle
            or SMapPlanPanelRowKind.RouteHeader
            or SMapPlanPanelRowKind.UnassignedHeader
            or SMapPlanPanelRowKind.ChoicesHeader;
}

/// <summary>
/// The write a drop amounts to: a vehicle and the 1-based position, or the
/// unassigned pool (<see cref="VehicleId"/> null).
/// </summary>
public sealed record SMapPlanPanelDrop(string? VehicleId, int Position)
{
    /// <summary>The unassigned pool.</summary>
    public static SMapPlanPanelDrop Unassign { get; } = new(null, 0);

    /// <summary>True when the drop unassigns the job.</summary>
    public bool IsUnassign => VehicleId is null;
}

/// <summary>
/// The plan panel's list — one flat row sequence in paint order. A header is
/// a group and never draggable; a route's totals and violation lines travel
/// with it; the unassigned pool and the choices are one group of their own.
/// </summary>
public static class SMapPlanPanelLayout
{
    /// <summary>The rows in paint order.</summary>
    public static IReadOnlyList<SMapPlanPanelRow> Rows(SMapPlanPanelModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var rows = new List<SMapPlanPanelRow>();
        if (m.Error is not null)
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Error));
        if (m.Note is not null)
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Note));
        // Without a plan, only the error and note rows are shown.
        if (!m.HasPlan)
            return rows;

        rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.TotalTitle));
        // The pending line sits between the title and the totals, so it is painted only with a
        // plan.
        if (m.Pending is not null)
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Pending));
        for (var i = 0; i < m.Totals.Count; i++)
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Total, i));

        var preview = m.Preview;
        if (preview is not null)
        {
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.PreviewTitle));
            for (var i = 0; i < preview.Count; i++)
                rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Preview, i));
        }

        for (var r = 0; r < m.Routes.Count; r++)
        {
            var route = m.Routes[r];
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.RouteHeader, r));
            // The totals row appears only when the route has totals, so a drop target exists only
            // when totals exist.
            if (route.Totals.Count > 0)
                rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.RouteTotals, r));
            for (var v = 0; v < route.Violations.Count; v++)
                rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.RouteViolation, r, v));
            // An empty route still gets one row, so it can take a drop through RouteEnd.
            if (route.Stops.Count == 0)
                rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.EmptyRoute, r));
            for (var s = 0; s < route.Stops.Count; s++)
                rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Stop, r, s));
        }

        rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.UnassignedHeader));
        for (var j = 0; j < m.Unassigned.Count; j++)
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Job, j));

        for (var c = 0; c < m.Choices.Count; c++)
        {
            // Each choice group gets its own header, which carries the group index in A.
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.ChoicesHeader, c));
            if (m.Choices[c].NotPlaced is not null)
                rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.NotPlaced, c));
            for (var k = 0; k < m.Choices[c].Choices.Count; k++)
                rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.Choice, c, k));
        }
        // One closing row follows all the choice groups, and only when there is at least one.
        if (m.Choices.Count > 0)
            rows.Add(new SMapPlanPanelRow(SMapPlanPanelRowKind.CloseChoices));

        return rows;
    }

    /// <summary>The job a row moves, or null for a non-job row.</summary>
    public static string? StopId(SMapPlanPanelModel m, SMapPlanPanelRow row) =>
        row.Kind switch
        {
            SMapPlanPanelRowKind.Stop => m.Routes[row.A].Stops[row.B].Id,
            SMapPlanPanelRowKind.Job => m.Unassigned[row.A].Id,
            _ => null,
        };

    /// <summary>
    /// Where a drop at gap <paramref name="index"/> lands — the last card
    /// under the pointer decides (<paramref name="onRow"/> false), a header or
    /// pool band under it (true) is that group. Null when no group is near or
    /// the drop changes nothing.
    /// </summary>
    public static SMapPlanPanelDrop? Drop(SMapPlanPanelModel m,
        IReadOnlyList<SMapPlanPanelRow> rows, int index, bool onRow)
    {
        // Appends after the last stop: a route with 3 stops yields position 4.
        SMapPlanPanelDrop RouteEnd(int r) =>
            new(m.Routes[r].VehicleId, m.Routes[r].Stops.Count + 1);

        if (index >= 0 && index < rows.Count)
        {
            var below = rows[index];
            switch (below.Kind)
            {
                case SMapPlanPanelRowKind.Stop:
                    // A stop below the gap means inserting before it. B is 0-based, so B = 0 gives
                    // position 1.
                    return new SMapPlanPanelDrop(
                        m.Routes[below.A].VehicleId, below.B + 1);
                // A route header takes the drop only when it is under the pointer. In the gap
                // reading, a header below points at nothing, and the row above decides.
                case SMapPlanPanelRowKind.RouteHeader when onRow:
                case SMapPlanPanelRowKind.RouteTotals:
                case SMapPlanPanelRowKind.RouteViolation:
                case SMapPlanPanelRowKind.EmptyRoute:
                    return RouteEnd(below.A);
                case SMapPlanPanelRowKind.UnassignedHeader when onRow:
                case SMapPlanPanelRowKind.Job:
                    return SMapPlanPanelDrop.Unassign;
            }
        }
        // This is reached only when the row below gave no answer. index == rows.Count is allowed,
        // so the gap after the last row still reads that last row.
        if (index > 0 && index - 1 < rows.Count)
        {
            var above = rows[index - 1];
            switch (above.Kind)
            {
                case SMapPlanPanelRowKind.Stop:
                    // A stop above the gap means inserting after it. B = 0 gives position 2.
                    return new SMapPlanPanelDrop(
                        m.Routes[above.A].VehicleId, above.B + 2);
                case SMapPlanPanelRowKind.EmptyRoute:
                    return RouteEnd(above.A);
                // A gap just below the pool header falls into the pool, even when the pool is
                // empty.
                case SMapPlanPanelRowKind.UnassignedHeader:
                case SMapPlanPanelRowKind.Job:
                    return SMapPlanPanelDrop.Unassign;
            }
        }
        // A gap that borders only totals, preview or choice rows is no target.
        return null;
    }

    /// <summary>
    /// The 3-band reading: the top third goes above the row against the cards
    /// (below a header), the bottom third below it, the middle is the row's
    /// group itself (<see cref="Drop"/> true).
    /// </summary>
    public static SMapPlanPanelDrop? DropAt(SMapPlanPanelModel m,
        IReadOnlyList<SMapPlanPanelRow> rows, int index, double fraction)
    {
        if (fraction < 1.0 / 3)
            return Drop(m, rows, index, false);
        // The middle band first asks for the row's group. A stop is no group target, so it falls
        // back to the card reading, the same as the top third.
        if (fraction <= 2.0 / 3)
            return Drop(m, rows, index, true) ?? Drop(m, rows, index, false);
        // The bottom third reads the next gap, so the row above it is this row. A stop with B = 2
        // then yields position 4, which lands right after it.
        return Drop(m, rows, index + 1, false);
    }

    /// <summary>
    /// The panel's drag action. Unassigning a job already in the pool does
    /// nothing and answers false.
    /// </summary>
    public static bool Perform(SMapPlanEditor editor, SMapPlanPanelModel m,
        string stopId, SMapPlanPanelDrop target)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(target);
        if (target.IsUnassign)
        {
            // The job is already in the pool, so no editor call is made.
            if (m.Unassigned.Any(j => j.Id == stopId))
                return false;
            // The call is not awaited here, so true means only that the edit was started.
            Act(editor.RemoveAsync(new[] { stopId }));
        }
        else
            Act(editor.DropStopAsync(stopId, target.VehicleId, target.Position));
        return true;
    }

    /// <summary>One async editor call, its "" answer the caller's business.</summary>
    public static async void Act(Task<SMapPlanEditResult> edit)
    {
        // Only SMapPlanException is absorbed here.
        try { await edit; }
        catch (SMapPlanException) { }
    }
}
