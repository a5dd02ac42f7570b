using System.Globalization;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>One displayed plan: totals, coloured routes with stops and violation
/// marks, unassigned, and the re-insert choice selector.</summary>
public sealed class SMapPlanPanelModel
{
    /// <summary>Builds the displayed plan from an editor state.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="editor" /> is null.</exception>
    public SMapPlanPanelModel(SMapPlanEditor editor, String? language, IReadOnlyDictionary<String, string>? labels = null,
        IReadOnlyList<String>? colors = null) {
        ArgumentNullException.ThrowIfNull(editor, nameof(editor));

        IReadOnlyDictionary<String, string> t = SMapPlanTexts.Texts(language, labels);
        SMapPlanFormat fmt = new SMapPlanFormat(language ?? "en", t);

        // A key missing from the text table shows the key itself rather than failing.
        string Fixed(String k) { return t.TryGetValue(k, out string? v) ? v : k; }
        SMapPlanState s = editor.State();
        Title = Fixed("editor");
        CloseTitle = Fixed("close");
        TotalTitle = Fixed("total");
        PreviewTitle = Fixed("preview");
        Bar = new BarModel(Fixed("undo"), Fixed("redo"), Fixed("refine"), s.CanUndo, s.CanRedo,
            s.Plan != null, s.Busy ? Fixed("busy") : "");
        SMapPlanEditorError? error = s.Error;
        // Builds "error (code, reason)". The reason is added only when a code exists, and with no
        // code only the plain error label is shown.
        Error = error == null ? null : Fixed("error") + (error.Code == null ? "" : " (" + error.Code + (error.Reason != null ? ", " + error.Reason : "") + ")");
        JsonNode? last = s.Last?.Answer;
        // The note appears only when the most recent edit was a refine that returned an answer. A
        // missing "moved" count reads as 0.
        Note = s.Last is { Kind: SMapPlanEditKind.Refine } && last != null
            ? (PlanJson.Truthy(last["changed"])
                ? SMapPlanTexts.Fill(Fixed("refined"), Tuple(("n", Format(PlanJson.Number(last["moved"]).GetValueOrDefault()))))
                : Fixed("notRefined"))
            : null;
        HasPlan = s.Plan != null;
        SMapPlan? plan = s.Plan;
        // With no plan, every list is empty and the unassigned title reads "(0)". Pending and
        // Preview stay null.
        if (plan == null) {
            Totals = Array.Empty<Total>();
            Routes = Array.Empty<Route>();
            UnassignedTitle = Fixed("unassigned") + " (0)";
            Unassigned = Array.Empty<Job>();
            Choices = Array.Empty<ChoiceGroup>();
            return;
        }

        JsonObject? summary = s.Result?.Summary;
        if (summary != null) {
            // A missing "tasks" count shows 0 stops. The double is truncated to int, so 3.7 shows
            // as 3.
            Totals = TotalsOf(summary, (int)(PlanJson.Number(summary["tasks"]) ?? 0));
        } else {
            Totals = Array.Empty<Total>();
            Pending = Fixed("pending");
        }
        // Preview totals are built only when a preview summary exists. Otherwise Preview stays
        // null even though a plan is present.
        JsonObject? pending = s.Preview?.Result.Summary;
        if (pending != null) {
            Preview = TotalsOf(pending, (int)(PlanJson.Number(pending["tasks"]) ?? 0));
        }
        Routes = plan.Routes.Select(r => AsRoute(r)).ToList();
        UnassignedTitle = Fixed("unassigned") + " (" + plan.Unassigned.Count.ToString(CultureInfo.InvariantCulture) + ")";
        Unassigned = plan.Unassigned.Select(id => new Job(id, Fixed("place"))).ToList();
        // Each insert item becomes one selector group, and a null choice list gives no groups.
        Choices = (s.Choices ?? Array.Empty<SMapPlanInsertItem>()).Select(item => AsChoiceGroup(item)).ToList();

        IReadOnlyList<Total> TotalsOf(JsonObject summary, int stops) {
            List<Total> items = new List<Total>
            {
                new Total("distance", Fixed("distance"),
                    fmt.Distance(PlanJson.Number(summary["distance_meters"]).GetValueOrDefault())),
                new Total("drivingTime", Fixed("drivingTime"),
                    fmt.Time(PlanJson.Number(summary["duration_seconds"]).GetValueOrDefault())),
                new Total("stops", Fixed("stops"), stops.ToString(CultureInfo.InvariantCulture)),
            };
            // A "violations" value of 0 or missing falls through to "violation_count", so a
            // summary carrying only the second field still shows its count.
            double violations = PlanJson.Number(summary["violations"]) is double v and not 0d
                ? v : PlanJson.Number(summary["violation_count"]) ?? 0;
            if (violations != 0) {
                items.Add(new Total("violations", Fixed("violations"), Format(violations)));
            }
            double unreachable = PlanJson.Number(summary["unreachable_legs"]) ?? 0;
            if (unreachable != 0) {
                items.Add(new Total("unreachable", Fixed("unreachable"), Format(unreachable)));
            }
            return items;
        }

        Route AsRoute(SMapPlanRoute r) {
            JsonObject? route = s.Result?.Route(r.VehicleId);
            IReadOnlyList<Total> totals = new List<Total>();
            IReadOnlyList<string> violations = new List<string>();
            if (route != null) {
                JsonObject body = new JsonObject();
                // Only these four keys are copied, so per-route totals never pick up a
                // "violations" count; TotalsOf then falls back to "violation_count". The stop
                // count comes from the plan route, not the summary.
                foreach (string key in new[] { "distance_meters", "duration_seconds", "violation_count", "unreachable_legs" }) {
                    // Each field is deep-cloned because a JsonNode can have only one parent, so
                    // attaching the route's own node to the new object would throw.
                    body[key] = route[key]?.DeepClone();
                }
                totals = TotalsOf(body, r.Stops.Count);
                violations = PlanJson.Items(route["violations"]).Select(AsViolation).ToList();
            }

            /* Stop detail joined on stop id, no position alignment. */
            Dictionary<String, JsonNode> info = new Dictionary<String, JsonNode>(StringComparer.Ordinal);
            // Only "job" stops are indexed. A stop without a readable id is skipped, and for a
            // repeated id the later entry wins.
            foreach (JsonObject stop in PlanJson.Items(route?["stops"]).OfType<JsonObject>().Where(x => PlanJson.Str(x["type"]) == "job")) {
                String? id = PlanJson.IdText(stop["id"]);
                if (id != null) {
                    info[id] = stop;
                }
            }
            IReadOnlyList<Stop> stops = r.Stops.Select((id, i) => {
                // A plan stop with no matching solver stop gets a null node, which leaves the
                // arrival empty and adds no marks. It is still listed with its number.
                info.TryGetValue(id, out JsonNode? st);
                String arrival = SMapPlanFormat.Clock(PlanJson.Str(st?["arrival"]));
                List<string> marks = new List<string>();
                if (PlanJson.IsFalse(st?["reachable"])) {
                    marks.Add(Fixed("rule.unreachable"));
                }
                marks.AddRange(PlanJson.Items(st?["violations"]).Select(AsViolation));
                bool locked = s.Locked.Contains(id);
                // The stop number is the 1-based position in the plan route, so the third stop
                // shows 3 whatever the solver order.
                return new Stop(id, i + 1,
                    arrival, arrival.Length == 0 ? "" : SMapPlanTexts.Fill(Fixed("arrival"), Tuple(("time", arrival))),
                    String.Join(", ", marks), locked,
                    locked ? Fixed("unlock") : Fixed("lock"), Fixed("remove"));
            }).ToList();
            return new Route(r.VehicleId, editor.ColorOf(r.VehicleId, colors), totals, violations, stops, Fixed("noStops"));
        }

        string AsViolation(JsonNode? v) {
            string? rule = PlanJson.Str(v?["rule"]);
            // A rule with a label in the text table shows that label. Otherwise the server message
            // is shown, then the raw rule name, then an empty string.
            return rule != null && t.TryGetValue("rule." + rule, out string? known)
                ? known : PlanJson.Str(v?["message"]) ?? PlanJson.Str(v?["rule"]) ?? "";
        }

        ChoiceGroup AsChoiceGroup(SMapPlanInsertItem item) =>
            new ChoiceGroup(item.Job,
                SMapPlanTexts.Fill(Fixed("choicesFor"), Tuple(("job", item.Job))),
                !item.Placed && item.Choices.Count == 0 ? Fixed("notPlaced") : null,
                item.Choices.Select((c, i) => {
                    // Exactly one choice is marked chosen when Chosen holds a valid index.
                    // Otherwise none are.
                    bool chosen = item.Chosen == i;
                    string arrival = SMapPlanFormat.Clock(c.Arrival);
                    return new Choice(i,
                        SMapPlanTexts.Fill(Fixed("choice"), Tuple(("vehicle", c.VehicleId), ("n", c.Position?.ToString(CultureInfo.InvariantCulture) ?? ""))),
                        SMapPlanTexts.Fill(Fixed("added"), Tuple(("distance", fmt.Distance(c.AddedDistanceMeters)), ("time", fmt.Time(c.AddedDurationSeconds)))),
                        c.Arrival == null ? "" : SMapPlanTexts.Fill(Fixed("arrival"), Tuple(("time", arrival))),
                        c.Feasible,
                        c.Feasible ? "" : String.Join(", ", c.Violations.Select(AsViolation)),
                        chosen, chosen ? Fixed("chosen") : Fixed("choose"));
                }).ToList());
    }

    /// <summary>The editor title.</summary>
    public string Title { get; }

    /// <summary>The bar of undo, redo, refine and busy text.</summary>
    public BarModel Bar { get; }

    /// <summary>The error text, if the last edit failed.</summary>
    public string? Error { get; }

    /// <summary>The close control title.</summary>
    public string CloseTitle { get; }

    /// <summary>The refinement note.</summary>
    public string? Note { get; }

    /// <summary>The committed totals section title.</summary>
    public string TotalTitle { get; }

    /// <summary>The committed totals: distance, time, stops, plus any violations.</summary>
    public IReadOnlyList<Total> Totals { get; }

    /// <summary>The "waiting for solver" text, if the committed plan has no summary.</summary>
    public string? Pending { get; }

    /// <summary>The preview section title.</summary>
    public string PreviewTitle { get; }

    /// <summary>The preview totals.</summary>
    public IReadOnlyList<Total> Preview { get; }

    /// <summary>All routes of the plan, including empty ones, in plan order.</summary>
    public IReadOnlyList<Route> Routes { get; }

    /// <summary>The "not scheduled" section title.</summary>
    public string UnassignedTitle { get; }

    /// <summary>The jobs not in any route.</summary>
    public IReadOnlyList<Job> Unassigned { get; }

    /// <summary>The re-insert choice selector, only for insert edits.</summary>
    public IReadOnlyList<ChoiceGroup> Choices { get; }

    /// <summary>Whether the screen has a plan.</summary>
    public bool HasPlan { get; }

    /// <summary>One route: its colour, totals, route-level rule marks and stops.</summary>
    public sealed record Route(String VehicleId, String Color, IReadOnlyList<Total> Totals,
        IReadOnlyList<string> Violations, IReadOnlyList<Stop> Stops, String EmptyText);

    /// <summary>One stop of a route: sequence number, arrival and marks.</summary>
    public sealed record Stop(String Id, int Number, String Arrival, String ArrivalLabel, String Marks,
        bool Locked, String LockTitle, String RemoveTitle);

    /// <summary>A total line.</summary>
    public sealed record Total(String Key, String Label, String Value);

    /// <summary>A bar title, the bar state and the status line.</summary>
    public sealed record BarModel(String Undo, String Redo, String Refine, bool CanUndo, bool CanRedo,
        bool CanRefine, String Status);

    /// <summary>A job kept out of every route, click to place it.</summary>
    public sealed record Job(String Id, String PlaceTitle);

    /// <summary>One alternative placement of a job into a route.</summary>
    public sealed record Choice(int Index, String Place, String Added, String Arrival, bool Feasible, String Marks,
        bool Chosen, String ButtonTitle);

    /// <summary>The alternative placements of one unassigned job.</summary>
    public sealed record ChoiceGroup(String Job, String Title, String? NotPlaced, IReadOnlyList<Choice> Choices);

    /// <summary>
    /// Truncates toward zero instead of rounding, so 2.9 shows as "2" and -1.5 as "-1".
    /// </summary>
    internal static string Format(double d) {
        return ((long)d).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Builds a text-substitution table from name and value pairs.</summary>
    internal static Dictionary<String, string> Tuple(params (string, string)[] pairs) =>
        pairs.ToDictionary(p => p.Item1, p => p.Item2);
}
