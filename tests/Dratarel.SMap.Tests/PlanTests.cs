/*
 * Exercises the plan editor against a running node, from pricing and refining a plan, through
 * single edits with undo and redo, to the map and panel views built on the plan, and ends with the
 * plan's own JSON and formatting. Each node-backed test starts its own node and builds an editor
 * whose service and map URLs both point at that node. It loads a plan before anything else,
 * because results, edits and features all read the editor's current plan. The plan helper puts
 * four jobs on one parallel of latitude and routes only v1 through the ids it is given, quoting
 * each id as it stands. It gives job d its location as a lat/lng object rather than a [lng, lat]
 * pair.
 */
using System.Text.Json.Nodes;
using Dratarel.SMap.Hosting;

namespace Dratarel.SMap.Tests;

public class PlanTests
{
    // One vehicle west of four jobs on a line eastwards: a, b, c, then d, which is not planned;
    // a second one east of them that ends further east.
    static SMapPlan Plan(params string[] order) => SMapPlan.FromJson($$$"""
        {"vehicles":[{"id":"v1","start":[14.40,50.08]},{"id":"v2","start":[14.60,50.08],"end":[14.62,50.08]}],
         "jobs":[{"id":"a","location":[14.42,50.08]},{"id":"b","location":[14.44,50.08]},
                 {"id":"c","location":[14.46,50.08]},{"id":"d","location":{"lat":50.08,"lng":14.48}}],
         "routes":[{"vehicle_id":"v1","stops":[{{{string.Join(",", order.Select(s => "\"" + s + "\""))}}}]}],
         "departed_at":"2026-12-25T08:00:00Z"}
        """);

    static SMapPlanEditor Editor(Node node) => new(new SMapPlanEditorOptions(SMapPlanCredentials.Key(Node.Key)) { BaseUrl = node.Url, SmapUrl = node.Url });

    /// <summary>
    /// Reads the metres the node priced for v1 from the editor's current result; if the result or
    /// route is missing, the null-forgiving operators make the test fail with an exception rather
    /// than an assertion.
    /// </summary>
    static double Distance(SMapPlanEditor editor) => editor.GetResult()!.Route("v1")!["distance_meters"]!.GetValue<double>();

    [Fact]
    public async Task PlansOnTheNodeWithCostsAndUnplannedStops()
    {
        await using var node = await Node.StartAsync();
        using var editor = Editor(node);
        await editor.SetPlanAsync(Plan("c", "a", "b"));
        // Taken before refining, so the refined route can be compared with it.
        var before = Distance(editor);

        await editor.RefineAsync();
        // Refining reorders v1 to a, b, c, the order that never doubles back along the line.
        Assert.Equal(["a", "b", "c"], editor.GetPlan()!.Routes.Single(r => r.VehicleId == "v1").Stops);
        // 0.06 degrees of longitude at 50.08 N, out and no way back.
        Assert.Equal(SMapGeo.Distance([14.40, 50.08], [14.46, 50.08]), Distance(editor), 0);
        // The expected distance is about 4.28 km, and precision 0 compares whole metres. The
        // starting order c, a, b runs from 14.40 to 14.46, back to 14.42, then on to 14.44: 0.06 +
        // 0.04 + 0.02 = 0.12 degrees of longitude, twice the refined 0.06.
        Assert.True(Distance(editor) < before);
        // Refining leaves the unplanned job d out of every route, so it stays the plan's only
        // unassigned job.
        Assert.Equal(["d"], editor.GetPlan()!.Unassigned);
        // Arrival times come from the node's priced result, as UTC timestamps counted on from the
        // plan's departure time.
        Assert.Equal("2026-12-25T08:01:43Z", (string?)editor.GetResult()!.Route("v1")!["stops"]![1]!["arrival"]);
    }

    [Fact]
    public async Task EditsInsertMoveRemoveAndResequenceWithUndoAndTheEditorsErrors()
    {
        await using var node = await Node.StartAsync();
        using var editor = Editor(node);
        await editor.SetPlanAsync(Plan("a", "b", "c"));

        // InsertAsync places unassigned jobs and returns the new plan. On the line, appending d
        // after c lengthens v1 by 0.02 degrees, while sending v2 west from 14.60 to d and back to
        // its end at 14.62 costs 0.26 against its direct 0.02.
        var inserted = await editor.InsertAsync(["d"]);
        Assert.Equal(["a", "b", "c", "d"], inserted!.Plan!.Routes.Single(r => r.VehicleId == "v1").Stops);
        // The editor's state lists the insertion choices it weighed, and its first choice for d
        // names v1.
        Assert.Equal("v1", editor.State().Choices![0].Choices[0].VehicleId);

        // Position 1 is one-based, so d becomes the first, and here the only, stop of v2, which
        // had no route before.
        await editor.MoveAsync(["d"], "v2", 1);
        // Removing a from v1 returns it to the unassigned list rather than dropping the job.
        await editor.RemoveAsync(["a"]);
        // Resequencing replaces v1's whole order, which after the removal holds only b and c.
        await editor.ResequenceAsync("v1", ["c", "b"]);
        var routes = editor.GetPlan()!.Routes.ToDictionary(r => r.VehicleId, r => r.Stops);
        Assert.Equal(["c", "b"], routes["v1"]);
        Assert.Equal(["d"], routes["v2"]);
        Assert.Equal(["a"], editor.GetPlan()!.Unassigned);

        // Undo reverts only the last edit, the resequence, which restores b, c; redo applies it
        // again.
        await editor.UndoAsync();
        Assert.Equal(["b", "c"], editor.GetPlan()!.Routes.Single(r => r.VehicleId == "v1").Stops);
        await editor.RedoAsync();
        Assert.Equal(["c", "b"], editor.GetPlan()!.Routes.Single(r => r.VehicleId == "v1").Stops);

        // The editor refuses a stop on no route, and the node a job the plan lacks.
        await Assert.ThrowsAsync<SMapPlanException>(() => editor.RemoveAsync(["a"]));
        // x is no job of the plan, so the node refuses it with status 422 and code UNKNOWN_STOP.
        // The exception carries both, and the editor also keeps the error as its last error.
        var refused = await Assert.ThrowsAsync<SMapPlanException>(() => editor.MoveAsync(["x"], "v1"));
        Assert.Equal((422, "UNKNOWN_STOP"), (refused.Status, refused.Code));
        Assert.Equal("UNKNOWN_STOP", editor.LastError!.Code);
        // A refused edit leaves the current plan as it was.
        Assert.Equal(["c", "b"], editor.GetPlan()!.Routes.Single(r => r.VehicleId == "v1").Stops);
    }

    [Fact]
    public async Task ThePlanIsDrawnOnTheMapAndADragThereMovesAStop()
    {
        await using var node = await Node.StartAsync();
        // The page records every command the host sends and lets the test post messages back as if
        // they came from the map.
        var (host, page) = await MapHost.StartAsync();
        using var editor = Editor(node);
        await editor.SetPlanAsync(Plan("a", "b", "c"));
        // Creating the binding draws the current plan as layers under the plan id and switches
        // plan dragging on in the page.
        var binding = new SMapPlanBinding(host, editor, new SMapPlanLayerOptions());
        Assert.Contains(page.Commands, c => c.ToJsonString().Contains("plan:legs"));
        Assert.Contains(page.Commands, c => (string?)c["cmd"] == "planDragOn");
        // The priced route keeps the leg to a vehicle's end: v1 draws a leg to each stop, v2 its leg to its end.
        var legs = editor.Features().Legs.Select(l => ((string?)l["properties"]!["vehicle_id"], (int)l["properties"]!["position"]!));
        Assert.Equal([("v1", 1), ("v1", 2), ("v1", 3), ("v2", 1)], legs);

        // A drag arrives as three page messages: start, move and end. The end's hits name the stop
        // under the pointer, here a at position 1 of v1, so c is moved in front of a.
        page.PostPageMessage("""{"type":"planDrag","id":"plan","phase":"start","stop":"c","x":0,"y":0}""");
        var hits = """[{"kind":"stop","id":"a","vehicle_id":"v1","position":1}]""";
        page.PostPageMessage($$"""{"type":"planDrag","id":"plan","phase":"move","hits":{{hits}},"x":40,"y":40}""");
        page.PostPageMessage($$"""{"type":"planDrag","id":"plan","phase":"end","hits":{{hits}},"x":40,"y":40}""");
        // The drop's edit runs asynchronously, so the plan is read only after the binding's last
        // drop has finished.
        await binding.LastDrop;
        Assert.Equal(["c", "a", "b"], editor.GetPlan()!.Routes.Single(r => r.VehicleId == "v1").Stops);
    }

    [Fact]
    public async Task ThePanelShowsThePlanInRowsAndADropOnARowMovesTheStop()
    {
        await using var node = await Node.StartAsync();
        using var editor = Editor(node);
        await editor.SetPlanAsync(Plan("a", "b"));
        // The panel model reads the editor's plan and result and formats its labels in English.
        var model = new SMapPlanPanelModel(editor, "en");
        var rows = SMapPlanPanelLayout.Rows(model);
        // Rows begin with the totals title, followed by stop rows for routed stops and job rows
        // for unassigned jobs.
        Assert.Equal(SMapPlanPanelRowKind.TotalTitle, rows[0].Kind);
        Assert.Equal(["a", "b"], rows.Where(r => r.Kind == SMapPlanPanelRowKind.Stop).Select(r => SMapPlanPanelLayout.StopId(model, r)));
        // c and d, which this plan puts on no route, show as job rows, and the unassigned title
        // counts them.
        Assert.Equal(["c", "d"], rows.Where(r => r.Kind == SMapPlanPanelRowKind.Job).Select(r => SMapPlanPanelLayout.StopId(model, r)));
        Assert.Equal("Unassigned (2)", model.UnassignedTitle);
        // The stops total counts only routed stops: two, against four jobs.
        Assert.Equal("2", model.Totals.Single(t => t.Key == "stops").Value);
        // The label gives the clock time of the arrival without seconds.
        Assert.Equal("Arrives 08:01", model.Routes[0].Stops[0].ArrivalLabel);
    }

    [Fact]
    public void PlansReadAndWriteTheirJsonAndTheFormatPrintsDistancesTimesAndClocks()
    {
        var plan = Plan("b", "a");
        // Writing a plan to JSON and reading it back keeps its routes, its departure time and each
        // job's JSON.
        var again = SMapPlan.FromJson(plan.ToJson().ToJsonString());
        Assert.Equal(plan.Routes, again.Routes);
        Assert.Equal("2026-12-25T08:00:00Z", again.DepartedAt);
        Assert.Equal(plan.Jobs.Select(j => j.ToJsonString()), again.Jobs.Select(j => j.ToJsonString()));
        // A document with vehicles but no jobs or routes is refused with a plan exception.
        Assert.Throws<SMapPlanException>(() => SMapPlan.FromJson("""{"vehicles":[]}"""));
        // Clock drops the seconds: 08:01:30 gives 08:01, not 08:02.
        Assert.Equal("08:01", SMapPlanFormat.Clock("2026-12-25T08:01:30Z"));
    }
}
