using System.Net.Http;
using System.Text.Json.Nodes;


namespace Dratarel.SMap;


/// <summary>
/// sMap plan editing over HTTP. Each edit sends one request. A newer edit supersedes an older one,
/// and the older answer is then ignored.
///
/// It holds the vehicles, jobs and routes of the current plan, plus an undo/redo history of priced entries.
///
/// Edits are `set`, `resequence`, `move`, `remove`, `insert` and `refine`, all over the same plan/result model.
/// Undo and redo revisit known entries.
///
/// A request failure fails the current edit. A failed snapshot falls back to inline distances and may
/// be retried later.
/// </summary>
public sealed class SMapPlanEditor : IDisposable {
    private static readonly Dictionary<SMapPlanEditKind, string> Paths = new() {
        [SMapPlanEditKind.Recost] = "/v1/plan/recost",
        [SMapPlanEditKind.Resequence] = "/v1/plan/resequence",
        [SMapPlanEditKind.Move] = "/v1/plan/move",
        [SMapPlanEditKind.Remove] = "/v1/plan/remove",
        [SMapPlanEditKind.Insert] = "/v1/plan/insert",
        [SMapPlanEditKind.Refine] = "/v1/plan/refine",
    };

    private static readonly Dictionary<SMapPlanEditKind, string> Answers = new() {
        [SMapPlanEditKind.Resequence] = "resequence",
        [SMapPlanEditKind.Move] = "move",
        [SMapPlanEditKind.Remove] = "removed",
        [SMapPlanEditKind.Insert] = "insert",
        [SMapPlanEditKind.Refine] = "refine",
    };

    private const string MatrixPath = "/v1/plan/matrix";
    /// <summary>How long an unusable snapshot stays cold before a new use may try again.</summary>
    internal static readonly TimeSpan SnapshotRetry = TimeSpan.FromSeconds(60);
    /// <summary>Upload timeout for fire-and-forget prepared points.</summary>
    internal static readonly TimeSpan PrepareTimeout = TimeSpan.FromSeconds(10);

    internal const int WaitMinMs = 100;
    internal const int WaitMaxMs = 1000;
    internal const int WaitGraceMs = 200;

    public SMapPlanEditorOptions Options { get; }
    /// <summary>Latest request or result-exchange path; cancellation and errors do not clear it.</summary>
    private SMapPlanPath? lastPath;
    private readonly PlanTransport transport;

    // The current plan: context (region, profile, departure), vehicle objects, and an edit history
    // for undo/redo.
    private (string? Region, string? Profile, string? DepartedAt) context;
    private List<JsonObject> vehicles = new();
    private readonly List<Entry> history = new();
    private int at = -1;
    private List<SMapPlanInsertItem>? choiceItems;
    private readonly List<string> lockedIds = new();
    private SMapPlanLastAnswer? last;

    // At most one request runs; a new mutation supersedes the previous one — its answer is ignored.
    private Ticket? inflight;
    /// <summary>A throwaway price behind <see cref="PreviewAsync"/>; a new preview supersedes it on its
    /// own, without touching <see cref="inflight"/> — a drag preview must not mark the editor busy.</summary>
    private Ticket? previewing;
    private SMapPlanPreview? previewValue;
    public bool IsBusy { get; private set; }
    /// <summary>True after <see cref="Destroy"/>. Later operations fail without touching the server.</summary>
    public bool IsDestroyed { get; private set; }

    public event EventHandler<SMapPlanChangeEventArgs>? Changed;
    public event EventHandler<SMapPlanBusyEventArgs>? BusyChanged;
    public event EventHandler<SMapPlanErrorEventArgs>? Error;
    public event EventHandler<SMapPlanSnapshotEventArgs>? Snapshot;
    public event EventHandler<SMapPlanPreviewEventArgs>? PreviewChanged;
    public event EventHandler? Destroyed;

    private SMapPlanEditorError? errorValue;


    // The caller's matrix snapshot. It is opened on demand, reused while the region and profile stay
    // the same, and sent only as a reference. Cold, busy, missing, expired or mismatched
    // references fall back to ordinary inline distances.
    private string? matrix;
    private string? matrixKey;
    private Task<string?>? opening;
    private string? openingKey;
    private int openingSeq;
    private DateTimeOffset? matrixRetryAt;
    private readonly Dictionary<int, Task> background = new();
    private int backgroundSeq;
    private List<(double Lat, double Lng)> openedPoints = new();
    private string? openedMatrix;
    private string? preparedMatrix;
    private readonly Dictionary<(double Lat, double Lng), PointState> prepared = new();
    private readonly Dictionary<(double Lat, double Lng), DateTimeOffset> preparedAt = new();

    public SMapPlanEditor(SMapPlanEditorOptions options) {
        Options = (options ?? throw new ArgumentNullException(nameof(options))).Copy();
        transport = new PlanTransport(Options.BaseUrl, Options.Credentials, Options.AppHeaders,
            Options.HttpHandler, Options.Now, Options.SmapUrl, Options.FastPath,
            Options.FastPathTimeout, Options.FastPathRefineTimeout);
        if (Options.Plan is { } plan) {
            _ = Quiet(SetPlanAsync(plan));
        }
    }


    private static async Task Quiet(Task<SMapPlanEditResult?> t) {
        try { await t; } catch (SMapPlanException) { }
    }

    /// <summary>Replaces the whole shown plan and prices it. The undo/redo history starts here again.</summary>
    public Task<SMapPlanEditResult?> SetPlanAsync(SMapPlan plan) {
        ArgumentNullException.ThrowIfNull(plan);
        return BeginSetPlan(plan)();
    }

    public Task<SMapPlanEditResult?> SetPlanAsync(JsonNode plan) => SetPlanAsync(SMapPlan.FromJson(plan));

    private Func<Task<SMapPlanEditResult?>> BeginSetPlan(SMapPlan plan) {
        // Supersede comes first, so no answer to the old plan lands on the new history.
        Supersede();
        ClearPreview();
        // The vehicles are deep-cloned so the caller's plan objects can change without changing
        // the editor's state.
        vehicles = plan.Vehicles.Select(v => (JsonObject)v.DeepClone()).ToList();
        context = (plan.Region ?? Options.Region, plan.Profile ?? Options.Profile, plan.DepartedAt);
        var routes = SMapPlanEditing.WithAllVehicles(plan.Routes, vehicles);
        var known = new HashSet<string>(plan.Jobs.Select(j => PlanJson.IdText(j["id"])).OfType<string>());
        // Locks on jobs that the new plan does not have are dropped. Locks on jobs it still has
        // are kept across the reset.
        lockedIds.RemoveAll(id => !known.Contains(id));
        history.Clear();
        history.Add(new Entry(SMapPlanEditKind.Set, routes, plan.Jobs.Select(j => (JsonObject)j.DeepClone()).ToList()));
        at = 0;
        choiceItems = null;
        last = null;
        errorValue = null;
        Notify(SMapPlanEditKind.Set);
        return Price(history[0]);
    }

    private Entry? Current => at >= 0 && at < history.Count ? history[at] : null;
    internal IReadOnlyList<string> VehicleIds => vehicles.Select(v => PlanJson.IdText(v["id"])).OfType<string>().ToList();

    /// <summary>Current plan; busyness and availability are exposed by <see cref="IsBusy"/>
    /// and <see cref="State"/>.</summary>
    public SMapPlan? GetPlan() {
        if (Current is not { } e) {
            return null;
        }
        return new SMapPlan(
            vehicles.Select(v => (JsonObject)v.DeepClone()),
            e.Jobs.Select(j => (JsonObject)j.DeepClone()),
            e.Routes,
            SMapPlanEditing.Unassigned(e.Jobs, e.Routes),
            context.Region, context.Profile, context.DepartedAt);
    }

    public SMapPlanResult? GetResult() => Current?.Result;

    public SMapPlanState State() => new(
        GetPlan(),
        GetResult(),
        IsBusy,
        errorValue,
        CanUndo,
        CanRedo,
        choiceItems?.ToList(),
        lockedIds.ToList(),
        last,
        previewValue) { Path = lastPath };

    public bool CanUndo => at > 0;

    public bool CanRedo => at >= 0 && at < history.Count - 1;

    public SMapPlanEditorError? LastError => errorValue;

    /// <summary>Clears <see cref="LastError"/> without changing the displayed plan.</summary>
    public void ClearError() {
        errorValue = null;
        Notify(SMapPlanEditKind.Error);
    }

    /// <summary>Reorders the loaded stops of one vehicle.</summary>
    public Task<SMapPlanEditResult?> ResequenceAsync(string vehicleId, IEnumerable<string> stops) =>
        BeginResequence(vehicleId, (stops ?? throw new ArgumentNullException(nameof(stops))).ToList())();

    /// <summary>Moves loaded stops onto one vehicle.</summary>
    public Task<SMapPlanEditResult?> MoveAsync(IEnumerable<string> stops, string vehicleId, int? position = null) =>
        BeginMove((stops ?? throw new ArgumentNullException(nameof(stops))).ToList(), vehicleId, position)();

    /// <summary>Removes loaded stops from routes.</summary>
    public Task<SMapPlanEditResult?> RemoveAsync(IEnumerable<string> stops) {
        var ids = (stops ?? throw new ArgumentNullException(nameof(stops))).ToList();
        return Run(SMapPlanEditKind.Remove,
            new JsonObject { ["stops"] = PlanJson.Strings(ids) },
            routes => SMapPlanEditing.ApplyRemove(routes, ids))();
    }

    /// <summary>Drops a stop onto a vehicle at a list position, in one call. If the drop reorders the
    /// vehicle's own list, it is a resequence; otherwise the stop is moved there. See
    /// <see cref="DropRoutes"/> for a network-free preview of the same edit.</summary>
    public Task<SMapPlanEditResult?> DropStopAsync(string stopId, string vehicleId, int position) {
        // DropEdit returns null when the stop has no host, or when the drop would leave it where
        // it is. Nothing is sent then.
        if (Current is not { } e || SMapPlanEditing.DropEdit(e.Routes, stopId, vehicleId, position) is not { } drop) {
            return Task.FromResult<SMapPlanEditResult?>(null);
        }
        // Get the stop's matrix point now, while whether the mission is still unassigned is known:
        // afterwards it shows on a route, and the drop could no longer warm it from Jobs locations.
        if (SMapPlanEditing.Find(e.Routes, stopId) is null) {
            PrepareInsert(stopId);
        }
        return drop.Stops is null
            ? MoveAsync([stopId], drop.VehicleId, drop.Position)
            : ResequenceAsync(drop.VehicleId, drop.Stops);
    }

    private Func<Task<SMapPlanEditResult?>> BeginResequence(string vehicleId, List<string> stops) =>
        Run(SMapPlanEditKind.Resequence,
            new JsonObject { ["vehicle_id"] = vehicleId, ["stops"] = PlanJson.Strings(stops) },
            routes => SMapPlanEditing.ApplyResequence(routes, vehicleId, stops));

    private Func<Task<SMapPlanEditResult?>> BeginMove(List<string> stops, string vehicleId, int? position) =>
        Run(SMapPlanEditKind.Move,
            position is { } p ? new JsonObject {
                ["vehicle_id"] = vehicleId,
                ["stops"] = PlanJson.Strings(stops),
                ["position"] = p,
            } : new JsonObject { ["vehicle_id"] = vehicleId, ["stops"] = PlanJson.Strings(stops) },
            routes => SMapPlanEditing.ApplyMove(routes, stops, vehicleId, position));

    /// <summary>Inserts jobs with sMap's insertion search. A job given by id must already be in the
    /// plan and not yet on a route. Any other job is added as new. The answer offers positions that can
    /// be taken with <see cref="ChooseAsync"/>.</summary>
    public Task<SMapPlanEditResult?> InsertAsync(IEnumerable<SMapPlanJob> jobs, int? limit = null, string? objective = null, int? nearest = null) {
        ArgumentNullException.ThrowIfNull(jobs);
        if (Current is not { } e) {
            return Fail("sMap plan editor: no plan; call SetPlanAsync first");
        }
        var byId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var job in e.Jobs) {
            if (PlanJson.IdText(job["id"]) is { } id) {
                byId[id] = job;
            }
        }
        var inserted = new List<JsonObject>();
        foreach (var job in jobs) {
            if (job.Id is { } id) {
                if (!byId.TryGetValue(id, out var known)) {
                    return Fail("sMap plan editor: no job " + id);
                }
                if (SMapPlanEditing.Find(e.Routes, id) is not null) {
                    return Fail("sMap plan editor: " + id + " is already on a route");
                }
                inserted.Add(known);
            } else {
                inserted.Add(job.Job);
            }
        }
        var ids = new HashSet<string>(inserted.Select(j => PlanJson.IdText(j["id"])).OfType<string>());
        // The inserted jobs are sent in the insert field, not in jobs. Unnamed new jobs with no id
        // match nothing and are never taken out of rest.
        var rest = e.Jobs.Where(j => !ids.Contains(PlanJson.IdText(j["id"]) ?? "")).ToList();
        var extra = new JsonObject {
            ["insert"] = PlanJson.Clones(inserted),
            ["limit"] = limit ?? Options.InsertLimit,
        };
        if ((objective ?? Options.Objective) is { } goal) {
            extra["objective"] = goal;
        }
        if (nearest is { } n) {
            extra["nearest"] = n;
        }
        // Insert has no local edit. The history gains an entry only after a successful answer,
        // with rest plus clones of the inserted jobs.
        return Run(SMapPlanEditKind.Insert, extra, null, rest,
            rest.Concat(inserted.Select(j => (JsonObject)j.DeepClone())).ToList(),
            WaitFor(inserted))();
    }

    /// <summary>Warms the open matrix snapshot with points that an insert will soon need. A point can be
    /// a job id, a location, or an object with a location. Returns how many new points were sent, or 0
    /// when no snapshot is open.</summary>
    public int PrepareInsert(IEnumerable<JsonNode> points) {
        ArgumentNullException.ThrowIfNull(points);
        if (IsDestroyed || matrix is not { } id) {
            return 0;
        }
        KnowPoints(id);
        var now = Options.Now();
        var send = new List<(double Lat, double Lng)>();
        foreach (var point in PointsOf(points)) {
            // A point already in the table, in any state, is not sent again. This keeps repeated
            // drag calls cheap.
            if (!prepared.ContainsKey(point)) {
                prepared[point] = PointState.Sent;
                preparedAt[point] = now;
                send.Add(point);
            }
        }
        if (send.Count > 0) {
            Track(() => SendPoints(id, send));
        }
        return send.Count;
    }

    public int PrepareInsert(double lat, double lng) =>
        PrepareInsert(new JsonNode[] { new JsonObject { ["lat"] = lat, ["lng"] = lng } });

    public int PrepareInsert(string jobId) =>
        PrepareInsert(new JsonNode[] { JsonValue.Create(jobId)! });

    private async Task SendPoints(string id, List<(double Lat, double Lng)> points) {
        await Task.Yield();
        var path = MatrixPath + "/" + Uri.EscapeDataString(id) + "/points";
        var body = new JsonObject { ["points"] = PointsJson(points) };
        var answer = await transport.SendQuietAsync(path, body, PrepareTimeout, CancellationToken.None);
        // A network failure is retried once. A server status is not retried.
        if (answer.Network && !IsDestroyed) {
            answer = await transport.SendQuietAsync(path, body, PrepareTimeout, CancellationToken.None);
        }
        if (answer.Ready) {
            MarkPoints(id, points, PointState.Ready);
        } else if (answer.Status is < 200 or >= 300) {
            MarkPoints(id, points, null);
        }
    }

    /// <summary>The wait an insert runs before its request. It applies when some of the insert's points
    /// were sent to the snapshot but are not ready yet: the server is then asked to wait for them for a
    /// bounded time. Returns null when nothing is pending, or when the newest point is younger than the
    /// minimum age.</summary>
    private Func<CancellationToken, Task>? WaitFor(List<JsonObject> jobs) {
        // The wait applies only when the prepared-point table belongs to the snapshot now open.
        // Points recorded against an older snapshot prove nothing about this one.
        if (matrix is not { } id || preparedMatrix != id) {
            return null;
        }
        var waiting = new List<(double Lat, double Lng)>();
        DateTimeOffset? newest = null;
        foreach (var job in jobs) {
            var point = SMapPlanGeometry.LngLat(job["location"]);
            if (point is null || !double.IsFinite(point[0]) || !double.IsFinite(point[1])) {
                continue;
            }
            (double Lat, double Lng) key = (point[1], point[0]);
            // Only points still in Sent are waited for. Plan points were in the snapshot when it
            // opened, and Ready points are confirmed.
            if (prepared.TryGetValue(key, out var state) && state == PointState.Sent && !waiting.Contains(key)) {
                waiting.Add(key);
                if (preparedAt.TryGetValue(key, out var sentAt) && (newest is null || sentAt > newest)) {
                    newest = sentAt;
                }
            }
        }
        if (waiting.Count == 0) {
            return null;
        }
        // The age is taken from the newest pending point, because that point has had the least
        // time to become ready. With no recorded send time the age is null, and the minimum-age
        // check is skipped.
        double? age = newest is { } t ? Math.Max(0, (Options.Now() - t).TotalMilliseconds) : null;
        var minAge = Options.InsertWaitMinAge >= TimeSpan.Zero ? Options.InsertWaitMinAge : TimeSpan.FromMilliseconds(300);
        // Points that are too young are not waited for, and the insert goes ahead with no wait.
        // With the default of 300 ms, a point sent 120 ms ago gives no wait.
        if (age < minAge.TotalMilliseconds) {
            return null;
        }
        var budget = Options.InsertWaitBudget >= TimeSpan.Zero ? Options.InsertWaitBudget : TimeSpan.FromMilliseconds(1100);
        // The wait is what is left of the budget, clamped to 100–1000 ms. Example: budget 1100,
        // age 400, wait 700. Age 50 gives 1050, clamped to 1000. Age 1500 gives -400, clamped to
        // 100.
        var waitMs = age is { } a
            ? (int)Math.Round(Math.Clamp(budget.TotalMilliseconds - a, WaitMinMs, WaitMaxMs))
            : WaitMinMs;
        var timeout = Options.InsertWaitTimeout > TimeSpan.Zero ? Options.InsertWaitTimeout : TimeSpan.FromMilliseconds(1200);
        var grace = TimeSpan.FromMilliseconds(waitMs + WaitGraceMs);
        // The client timeout is the server wait plus 200 ms grace, capped by InsertWaitTimeout.
        // Example: wait 700 gives 900 ms, which is under the default 1200.
        var limit = grace < timeout ? grace : timeout;
        var path = MatrixPath + "/" + Uri.EscapeDataString(id) + "/points";
        var body = new JsonObject { ["points"] = PointsJson(waiting), ["wait_ms"] = waitMs };
        return async cancel => {
            // SendQuietAsync does not throw a server fault here. A wait that fails or times out
            // leaves the points in Sent, and the insert still goes ahead.
            if ((await transport.SendQuietAsync(path, body, limit, cancel)).Ready) {
                MarkPoints(id, waiting, PointState.Ready);
            }
        };
    }

    private void KnowPoints(string id) {
        if (preparedMatrix == id) {
            return;
        }
        // A new snapshot id resets the table. Its opening points count as present from the start
        // (Plan), so they are never uploaded again.
        preparedMatrix = id;
        prepared.Clear();
        preparedAt.Clear();
        if (openedMatrix == id) {
            foreach (var point in openedPoints) {
                prepared[point] = PointState.Plan;
            }
        }
    }

    private void MarkPoints(string id, List<(double Lat, double Lng)> points, PointState? to) {
        // A mark is applied only if the points belong to the snapshot they were recorded against.
        // Once KnowPoints has switched to another snapshot, a late answer is ignored.
        if (preparedMatrix != id) {
            return;
        }
        foreach (var point in points) {
            // Only Sent points change. A Plan point is never downgraded or removed by a failed
            // upload.
            if (prepared.TryGetValue(point, out var state) && state == PointState.Sent) {
                if (to is { } next) {
                    prepared[point] = next;
                } else {
                    prepared.Remove(point);
                }
            }
        }
    }

    private List<(double Lat, double Lng)> PointsOf(IEnumerable<JsonNode> input) {
        var byId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var job in Current?.Jobs ?? new List<JsonObject>()) {
            if (PlanJson.IdText(job["id"]) is { } id) {
                byId[id] = job;
            }
        }
        var output = new List<(double Lat, double Lng)>();
        foreach (var item in input) {
            JsonNode? location = item switch {
                JsonValue value => PlanJson.IdText(value) is { } jobId && byId.TryGetValue(jobId, out var known)
                    ? known["location"]
                    : null,
                JsonObject obj when obj.ContainsKey("location") => obj["location"],
                _ => item,
            };
            var point = SMapPlanGeometry.LngLat(location);
            if (point is not null && double.IsFinite(point[0]) && double.IsFinite(point[1])) {
                output.Add((point[1], point[0]));
            }
        }
        return output;
    }

    private static JsonArray PointsJson(List<(double Lat, double Lng)> points) {
        var output = new JsonArray();
        foreach (var (lat, lng) in points) {
            output.Add(new JsonObject { ["lat"] = lat, ["lng"] = lng });
        }
        return output;
    }

    public Task<SMapPlanEditResult?> InsertAsync(string jobId) => InsertAsync(new[] { SMapPlanJob.OfId(jobId) });

    /// <summary>Positions that the last insert offered, or null.</summary>
    public IReadOnlyList<SMapPlanInsertItem>? Choices => choiceItems?.ToList();

    public void ClearChoices() {
        choiceItems = null;
        Notify(SMapPlanEditKind.Choices);
    }

    /// <summary>Commits one of the positions that the last insert offered for a job, as a move. The
    /// offered positions stay available; on failure the earlier choice is restored.</summary>
    public async Task<SMapPlanEditResult?> ChooseAsync(string jobId, int index) {
        // The list is captured before BeginMove. BeginMove calls Run, which clears choiceItems for
        // a local edit, and the offers are then put back.
        var items = choiceItems;
        var i = items?.FindIndex(c => c.Job == jobId) ?? -1;
        if (items is null || i < 0 || index < 0 || index >= items[i].Choices.Count) {
            throw new SMapPlanException("sMap plan editor: no such position for " + jobId, 0, null, null, null, null, null);
        }
        var choice = items[i].Choices[index];
        var before = items[i].Chosen;
        // BeginMove runs Run synchronously, which supersedes, applies the move and clears
        // choiceItems. The chosen index is stored after it so it survives.
        var move = BeginMove(new List<string> { jobId }, choice.VehicleId, choice.Position);
        var now = items.ToList();
        now[i] = now[i] with { Chosen = index };
        choiceItems = now;
        Notify(SMapPlanEditKind.Choices);
        try {
            var result = await move();
            if (result is not null) {
                // The offers are set again after success, because the answer for a move does not
                // rebuild them.
                choiceItems = now;
                Notify(SMapPlanEditKind.Choices);
            }
            return result;
        } catch (SMapPlanException) {
            // On failure only the Chosen index goes back to its value before. The offered
            // positions remain.
            var restored = now.ToList();
            restored[i] = restored[i] with { Chosen = before };
            choiceItems = restored;
            Notify(SMapPlanEditKind.Choices);
            throw;
        }
    }

    /// <summary>Re-optimises the routes of the given vehicles, or of all vehicles by default. Stops in
    /// <paramref name="freeze"/> stay in place. By default, the locked stops on those vehicles are
    /// frozen.</summary>
    public Task<SMapPlanEditResult?> RefineAsync(IEnumerable<string>? vehicleIds = null, IEnumerable<string>? freeze = null) {
        if (Current is not { } e) {
            return Fail("sMap plan editor: no plan; call SetPlanAsync first");
        }
        var vehiclesList = vehicleIds?.ToList();
        var extra = new JsonObject();
        if (vehiclesList is not null) {
            extra["vehicle_ids"] = PlanJson.Strings(vehiclesList);
        }
        // An explicit freeze list, even an empty one, replaces the lock-based default. The default
        // takes only locked stops that are on a route of a refined vehicle.
        var frozen = freeze?.ToList()
            ?? lockedIds.Where(id => SMapPlanEditing.Find(e.Routes, id) is { VehicleId: var vehicle } && (vehiclesList is null || vehiclesList.Contains(vehicle))).ToList();
        var locked = frozen;
        if (locked.Count > 0) {
            extra["freeze"] = PlanJson.Strings(locked);
        }

        return Run(SMapPlanEditKind.Refine, extra)();
    }

    /// <summary>Prices the current plan again without editing it, e.g. after settings changed.
    /// Returns null when there is no plan.</summary>
    public Task<SMapPlanEditResult?> RecostAsync() {
        if (Current is not { } e) {
            return Task.FromResult<SMapPlanEditResult?>(null);
        }
        Supersede();
        return Price(e)();
    }

    /// <summary>Marks stops as locked. By default, <see cref="RefineAsync"/> freezes the locked stops
    /// on the vehicles it refines.</summary>
    public void Lock(IEnumerable<string> stops) {
        foreach (var s in stops ?? throw new ArgumentNullException(nameof(stops))) {
            if (!lockedIds.Contains(s)) {
                lockedIds.Add(s);
            }
        }
        Notify(SMapPlanEditKind.Lock);
    }

    public void Unlock(IEnumerable<string> stops) {
        var remove = new HashSet<string>(stops ?? throw new ArgumentNullException(nameof(stops)));
        lockedIds.RemoveAll(remove.Contains);
        Notify(SMapPlanEditKind.Lock);
    }

    public IReadOnlyList<string> Locked => lockedIds.ToList();

    public bool IsLocked(string id) => lockedIds.Contains(id);

    /// <summary>
    /// Steps back to the previous entry. An entry that has no price yet is priced again.
    /// </summary>
    public Task<SMapPlanEditResult?> UndoAsync() => CanUndo ? Step(-1) : Task.FromResult<SMapPlanEditResult?>(null);

    /// <summary>
    /// Steps forward to the next entry. An entry that has no price yet is priced again.
    /// </summary>
    public Task<SMapPlanEditResult?> RedoAsync() => CanRedo ? Step(1) : Task.FromResult<SMapPlanEditResult?>(null);

    private Task<SMapPlanEditResult?> Step(int by) {
        Supersede();
        ClearPreview();
        at += by;
        choiceItems = null;
        last = null;
        errorValue = null;
        var entry = history[at];
        var kind = by < 0 ? SMapPlanEditKind.Undo : SMapPlanEditKind.Redo;
        Notify(kind);
        // An entry that was already priced is shown without a request. An entry whose pricing
        // failed or was superseded is priced again.
        return entry.Result is null
            ? Price(entry)()
            : Task.FromResult<SMapPlanEditResult?>(new SMapPlanEditResult(kind, GetPlan(), GetResult(), null));
    }

    /// <summary>What <paramref name="routes"/> would cost against the current jobs, priced without
    /// geometry. It does not touch the history or the shown plan, and it does not mark the editor busy.
    /// A newer preview supersedes this one. <see cref="ClearPreview"/> and <see cref="Destroy"/> cancel
    /// it.</summary>
    public async Task<SMapPlanPreview?> PreviewAsync(IEnumerable<SMapPlanRoute> routes) {
        var plan = (routes ?? throw new ArgumentNullException(nameof(routes))).ToList();
        if (Current is not { } entry || IsDestroyed) {
            return null;
        }
        CancelPreview();
        var ticket = new Ticket(SMapPlanEditKind.Preview);
        previewing = ticket;
        var body = MakeBody(plan, entry.Jobs, new JsonObject(), geometry: false);
        var req = CallAsync(Paths[SMapPlanEditKind.Recost], body, ticket.Cancel.Token);
        ticket.Task = req;
        try {
            var sent = await req;
            // Reference equality with previewing decides whether this result is still wanted. A
            // newer preview, ClearPreview or Destroy has set previewing to something else.
            if (!ReferenceEquals(previewing, ticket)) {
                return null; // Replaced by a newer preview, gone, or cancelled outright.
            }
            previewing = null;
            var preview = new SMapPlanPreview(plan, SMapPlanResult.FromData(sent.Data));
            previewValue = preview;
            PreviewChanged?.Invoke(this, new SMapPlanPreviewEventArgs(preview));
            return preview;
        } catch (Exception e) when (e is SMapPlanException or OperationCanceledException) {
            if (ReferenceEquals(previewing, ticket)) {
                previewing = null;
            }
            // A cancelled preview is not an error. A server fault is reported unless a newer preview
            // has replaced this one.
            if (e is SMapPlanException serverFault && previewing is null && !IsDestroyed) {
                Error?.Invoke(this, new SMapPlanErrorEventArgs(serverFault, SMapPlanEditKind.Preview));
            }
            return null;
        }
    }

    #region Preview and lifetime

    /// <summary>Cancels a running preview and drops the shown one, without awaiting it.</summary>
    public void ClearPreview() {
        bool shown = previewing is not null || previewValue is not null;
        CancelPreview();
        previewValue = null;
        if (shown) {
            PreviewChanged?.Invoke(this, new SMapPlanPreviewEventArgs(null));
        }
    }

    private void CancelPreview() {
        previewing?.Cancel.Cancel();
        previewing = null;
    }

    /// <summary>Retires the editor. It supersedes and ignores in-flight answers, cancels any preview,
    /// and asks the server to release an open snapshot. Later edits fail without using the network.
    /// Calling it again does nothing, and <see cref="Dispose"/> calls it. Events stop firing once it
    /// returns.</summary>
    public void Destroy() {
        if (IsDestroyed) {
            return;
        }
        Supersede();
        CancelPreview();
        // IsDestroyed is set before the snapshot is closed, so an OpenMatrix still running closes
        // its own id instead of installing it.
        IsDestroyed = true;
        if (matrix is { } close) {
            matrix = null;
            CloseMatrix(close);
        }
        // Destroyed fires before the handlers are cleared. After that no event is raised.
        Destroyed?.Invoke(this, EventArgs.Empty);
        Changed = null;
        BusyChanged = null;
        Error = null;
        Snapshot = null;
        PreviewChanged = null;
        Destroyed = null;
    }

    public void Dispose() => Destroy();

    /// <summary>Wait for current edits and background snapshot management. Later calls may enqueue more work.</summary>
    public async Task IdleAsync() {
        while (true) {
            // The loop checks again after each await, because finishing one task can start
            // another, such as a snapshot reopen after a mismatch. It ends only when nothing is
            // pending.
            if (inflight?.Task is { } answer) {
                await Swallow(answer);
                await Task.Yield();
                continue;
            }
            if (previewing?.Task is { } peek) {
                await Swallow(peek);
                await Task.Yield();
                continue;
            }
            if (background.Count > 0) {
                var first = background.First();
                await Swallow(first.Value);
                background.Remove(first.Key);
                await Task.Yield();
                continue;
            }
            if (opening is not { } starting) {
                break;
            }
            await Swallow(starting);
            await Task.Yield();
        }
    }

    private static async Task Swallow(Task t) {
        try { await t; } catch (Exception e) when (e is SMapPlanException or OperationCanceledException) { }
    }
    #endregion

    #region Internals

    private static Task<SMapPlanEditResult?> Fail(string message) =>
        Task.FromException<SMapPlanEditResult?>(new SMapPlanException(message, 0, null, null, null, null, null));

    private void Notify(SMapPlanEditKind kind) =>
        Changed?.Invoke(this, new SMapPlanChangeEventArgs(kind, GetPlan(), GetResult(), last?.Answer?.DeepClone(), Current?.Result is null, CanUndo, CanRedo) {
            Path = lastPath,
        });

    /// <summary>Busy is set by <see cref="Request"/>. It ends when the answer is applied, when the
    /// request fails, or when it is superseded.</summary>
    private void SetBusy(bool on) {
        if (IsBusy == on) {
            return;
        }
        IsBusy = on;
        BusyChanged?.Invoke(this, new SMapPlanBusyEventArgs(on));
    }

    private void Supersede() {
        if (inflight is not { } ticket) {
            return;
        }
        inflight = null;
        ticket.Cancel.Cancel();
        SetBusy(false);
    }

    /// <summary>Full routes body for the current vehicles, jobs and context. Empty routes are omitted;
    /// if no route remains, the first one is sent as an empty vehicle.</summary>
    private JsonObject MakeBody(
        IReadOnlyList<SMapPlanRoute> routes,
        IReadOnlyList<JsonObject> jobs,
        JsonObject extra,
        bool? geometry = null) {
        var active = routes.Where(r => r.Stops.Count > 0).ToList();
        // A request always carries at least one route, even when every route is empty. With no
        // routes at all, an empty list is sent.
        if (active.Count == 0) {
            active = routes.Take(1).ToList();
        }
        var routesJson = new JsonArray();
        foreach (var r in active) {
            routesJson.Add(r.ToJson());
        }
        var body = new JsonObject {
            ["vehicles"] = PlanJson.Clones(vehicles),
            ["jobs"] = PlanJson.Clones(jobs),
            ["routes"] = routesJson,
        };
        if (context.Region is not null) body["region"] = context.Region;
        if (context.Profile is not null) body["profile"] = context.Profile;
        if (context.DepartedAt is not null) body["departed_at"] = context.DepartedAt;
        body["options"] = new JsonObject { ["geometry"] = geometry ?? Options.Geometry };
        // The fields in extra are written last and overwrite the base fields with the same name.
        foreach (var (k, v) in extra) {
            body[k] = v?.DeepClone();
        }
        return body;
    }

    /// <param name="kind">Edit represented by the request.</param>
    /// <param name="extra">Edit body (not including vehicles/jobs/routes/context).</param>
    /// <param name="local">If not null, applied to the plan immediately and undoability starts before
    /// the result. Otherwise the plan changes only after a successful answer.</param>
    /// <param name="searchJobs">Jobs sent to sMap, when different from the plan. An insert sends the
    /// plan's jobs without the new ones, which travel in its own field.</param>
    /// <param name="after">Jobs after a successful edit. Defaults to all current jobs.</param>
    private Func<Task<SMapPlanEditResult?>> Run(
        SMapPlanEditKind kind,
        JsonObject extra,
        Func<List<SMapPlanRoute>, List<SMapPlanRoute>>? local = null,
        List<JsonObject>? searchJobs = null,
        List<JsonObject>? after = null,
        Func<CancellationToken, Task>? wait = null) {
        if (IsDestroyed) {
            return () => Fail("sMap plan editor: destroyed");
        }
        if (Current is not { } entry) {
            return () => Fail("sMap plan editor: no plan; call SetPlanAsync first");
        }
        List<SMapPlanRoute>? next;
        try {
            next = local?.Invoke(entry.Routes);
        } catch (SMapPlanException e) {
            // A rejected local edit fails before Supersede, so an edit still in flight goes on. The
            // returned function replays the same exception.
            return () => Task.FromException<SMapPlanEditResult?>(e);
        }
        Supersede();
        ClearPreview();
        // A local edit is shown at once as a new history entry, and the answer prices that entry.
        Entry? tentative = null;
        // A local edit changes the plan before the network answers, so undo covers it at once. A
        // failure removes it again in Answered.
        if (local is not null) {
            var added = new Entry(kind, next, entry.Jobs);
            // Adding an entry after the cursor discards the redo tail.
            history.RemoveRange(at + 1, history.Count - at - 1);
            history.Add(added);
            at = history.Count - 1;
            choiceItems = null;
            last = null;
            errorValue = null;
            Notify(kind);
            tentative = added;
        }
        // The body carries the routes before the edit, and the server applies the edit from extra.
        // The tentative entry holds the local result only for display until the answer replaces
        // its routes.
        var body = MakeBody(entry.Routes, searchJobs ?? entry.Jobs, extra);
        (Entry entry, List<JsonObject> jobs)? details = local is null ? (entry, after ?? entry.Jobs) : null;
        return Request(kind, Paths[kind], body, tentative, details, wait);
    }

    /// <summary>Prices an entry's own routes and jobs. The answer is written onto that entry. After
    /// <see cref="Destroy"/> it fails without touching the server, as <see cref="Run"/> does.</summary>
    private Func<Task<SMapPlanEditResult?>> Price(Entry entry) => IsDestroyed ? () => Fail("sMap plan editor: destroyed") : Request(
        SMapPlanEditKind.Recost,
        Paths[SMapPlanEditKind.Recost],
        MakeBody(entry.Routes, entry.Jobs, new JsonObject()),
        entry,
        null);

    /// <summary>Sends one edit, superseding any edit in flight, and marks the editor busy. The returned
    /// function awaits the answer and applies it through <see cref="Answered"/>.</summary>
    private Func<Task<SMapPlanEditResult?>> Request(
        SMapPlanEditKind kind,
        string path,
        JsonObject body,
        Entry? entry,
        (Entry entry, List<JsonObject> jobs)? search,
        Func<CancellationToken, Task>? wait = null) {
        var ticket = new Ticket(kind);
        inflight = ticket;
        SetBusy(true);
        // The wait runs only for inserts, before the request. It shares the ticket's token, so a
        // newer edit cancels both the wait and the request.
        var task = wait is null ? CallAsync(path, body, ticket.Cancel.Token) : WaitThenCall(wait, path, body, ticket.Cancel.Token);
        ticket.Task = task;
        return () => Answered(kind, ticket, task, entry, search);
    }

    /// <summary>Awaits an answer and applies it. A superseded answer is dropped. For a deferred edit
    /// (<paramref name="search"/>), a new history entry is added if its base is still current. The shown
    /// entry then receives the plan routes and the result. A failed tentative edit is removed from the
    /// history.</summary>
    private async Task<SMapPlanEditResult?> Answered(
        SMapPlanEditKind kind,
        Ticket ticket,
        Task<PlanAnswer> task,
        Entry? entry,
        (Entry entry, List<JsonObject> jobs)? search) {
        try {
            var answer = await task;
            // A newer edit replaced the ticket in inflight. This answer is dropped without
            // clearing busy, because busy now belongs to the newer edit.
            if (!ReferenceEquals(inflight, ticket)) {
                // Superseded by a newer edit; this answer is discarded.
                return null;
            }
            inflight = null;
            var data = answer.Data;
            JsonNode? decoded = Answers.TryGetValue(kind, out var key)
                ? PlanJson.NonNull(data?[key])?.DeepClone()
                : null;
            var shown = entry;
            if (search is { } s) {
                // For a deferred edit the base entry is compared by reference. Any reset, undo,
                // redo or local edit made meanwhile changes Current, so the answer would be
                // applied to a plan that is no longer shown.
                if (!ReferenceEquals(Current, s.entry)) {
                    // The plan moved on (reset, undo/redo or another edit) while this was in flight.
                    SetBusy(false);
                    return null;
                }
                // A refine that reports no change adds no history entry. The answer only prices
                // the entry that is already current.
                if (kind == SMapPlanEditKind.Refine && PlanJson.IsFalse(decoded?["changed"])) {
                    shown = s.entry;
                } else {
                    var applied = new Entry(kind, s.entry.Routes, s.jobs);
                    // A new entry drops the redo tail, as a local edit does in Run.
                    history.RemoveRange(at + 1, history.Count - at - 1);
                    history.Add(applied);
                    at = history.Count - 1;
                    shown = applied;
                }
            }
            if (shown is null) {
                return null;
            }
            if (data?["plan"]?["routes"] is JsonArray pr) {
                // Vehicles missing from the answer's routes are filled back in as empty routes.
                shown.Routes = SMapPlanEditing.WithAllVehicles(
                    pr.Select(SMapPlanRoute.FromJson).OfType<SMapPlanRoute>().ToList(), vehicles);
            }
            shown.Result = SMapPlanResult.FromData(data);
            // A recost keeps the entry's earlier edit answer and the last answer. Otherwise
            // pricing an entry during undo would erase what the edit returned.
            if (kind != SMapPlanEditKind.Recost) {
                shown.Answer = decoded;
                last = new SMapPlanLastAnswer(kind, decoded);
            }
            if (kind == SMapPlanEditKind.Insert) {
                choiceItems = PlanJson.Items(decoded)
                    .OfType<JsonObject>()
                    .Select(j => new SMapPlanInsertItem(j))
                    .ToList();
            }
            errorValue = null;
            SetBusy(false);
            // A recost that finishes on an entry the user has already left only updates that entry.
            // No change is announced for it.
            if (ReferenceEquals(Current, shown) || kind != SMapPlanEditKind.Recost) {
                Notify(kind);
            }
            return new SMapPlanEditResult(kind, GetPlan(), GetResult(), decoded?.DeepClone()) { Path = lastPath };
        } catch (Exception e) when (e is SMapPlanException or OperationCanceledException) {
            // Only the request that is still current clears busy. A stale failure must not end the
            // busy state of a newer edit.
            var current = ReferenceEquals(inflight, ticket);
            if (current) {
                inflight = null;
                SetBusy(false);
            }
            // Cancellation, a superseded request and a destroyed editor are all silent. They
            // return null and raise no error event.
            if (e is OperationCanceledException || !current || IsDestroyed) {
                return null;
            }
            // A failed tentative edit is taken out of the history. The initial entry and recosts stay.
            if (entry is not null && history.Count > 0 && !ReferenceEquals(entry, history[0]) && kind != SMapPlanEditKind.Recost) {
                var index = history.IndexOf(entry);
                if (index > 0) {
                    history.RemoveAt(index);
                    // If the removed entry was at or before the cursor, the cursor moves back one
                    // so it still points at the same logical place.
                    if (at >= index) {
                        at--;
                    }
                }
            }
            var server = (SMapPlanException)e;
            errorValue = new SMapPlanEditorError(kind, server.Status, server.Code, server.Message, server.Reason);
            Notify(SMapPlanEditKind.Error);
            Error?.Invoke(this, new SMapPlanErrorEventArgs(server, kind));
            throw;
        }
    }

    /// <param name="attempt">Counts retries after a matrix 410. From the second retry on, the request is
    /// sent with inline distances.</param>
    private async Task<PlanAnswer> CallAsync(string path, JsonObject body, CancellationToken cancel, int attempt = 0) {
        if (attempt == 0) {
            // Leave the caller's synchronous part before sending.
            await Task.Yield();
        }
        // From the second retry after a 410 on, no snapshot is attached, so a snapshot that keeps
        // expiring cannot loop. Example: attempt 0 sends the matrix and gets 410, attempt 1
        // reopens and gets 410 again, attempt 2 sends inline distances.
        var matrix = attempt >= 2 ? null : await EnsureMatrix();
        // Opening the snapshot can take a while. Checking here stops a superseded edit before it
        // reaches the server.
        cancel.ThrowIfCancellationRequested();
        if (matrix is not null) {
            body["matrix"] = matrix;
        } else {
            // The body is reused across retries. A matrix reference left over from an earlier
            // attempt has to be taken out, or the inline retry would still carry it.
            body.Remove("matrix");
        }
        try {
            var a = await transport.SendAsync(HttpMethod.Post, path, body, cancel);
            // After Destroy the editor no longer records the path, so State() keeps the one that
            // was last seen while it was live.
            if (!IsDestroyed) {
                lastPath = a.Path;
            }
            if (matrix is not null) {
                SnapshotSeen(a.Matrix, matrix);
            }
            return a;
        } catch (SMapPlanException error) when (error.Status == 410 && matrix is not null && attempt < 2) {
            DropMatrix(matrix, "expired");
            return await CallAsync(path, body, cancel, attempt + 1);
        }
    }

    /// <summary>Runs an insert's wait for its prepared points first, then the request.</summary>
    private async Task<PlanAnswer> WaitThenCall(
        Func<CancellationToken, Task> wait, string path, JsonObject body, CancellationToken cancel) {
        await Task.Yield();
        await wait(cancel);
        cancel.ThrowIfCancellationRequested();
        return await CallAsync(path, body, cancel);
    }

    /// <summary>Reports how the server used the sent snapshot, taken from the header ("used" when the
    /// header is absent). An expired or mismatched snapshot is dropped and a new one is opened.</summary>
    private void SnapshotSeen(string? header, string sent) {
        var status = header ?? "used";
        Snapshot?.Invoke(this, new SMapPlanSnapshotEventArgs(status, sent));
        if (status is "expired" or "mismatch") {
            DropMatrix(sent, null);
            StartMatrix();
        }
    }

    private void DropMatrix(string id, string? status) {
        if (matrix == id) {
            matrix = null;
            matrixKey = null;
        }
        if (status is not null) {
            Snapshot?.Invoke(this, new SMapPlanSnapshotEventArgs(status, id));
        }
    }

    private Task<string?> EnsureMatrix() => StartMatrix();

    /// <summary>Opens a snapshot for the current region and profile, or returns the one that is open or
    /// opening. After a failed open it stays cold until <see cref="SnapshotRetry"/> has passed.</summary>
    private Task<string?> StartMatrix() {
        if (!Options.Snapshot || IsDestroyed) {
            return Task.FromResult<string?>(null);
        }
        // The snapshot is keyed by region and profile. A change to either one opens a new snapshot
        // and closes the old one.
        var key = context.Region + "|" + context.Profile;
        if (matrix is { } existing && matrixKey == key) {
            return Task.FromResult<string?>(existing);
        }
        if (opening is { } pending && openingKey == key) {
            return pending;
        }
        // During the cold period after a failed open, requests use inline distances and do not try
        // to open again.
        if (matrixRetryAt is { } thaw && Options.Now() < thaw) {
            return Task.FromResult<string?>(null);
        }
        if (matrix is { } current) {
            matrix = null;
            CloseMatrix(current);
        }
        var body = new JsonObject();
        if (context.Region is not null) {
            body["region"] = context.Region;
        }
        if (context.Profile is not null) {
            body["profile"] = context.Profile;
        }
        var points = SnapshotPoints();
        if (points.Count > 0) {
            body["points"] = points;
        }
        openingKey = key;
        // The sequence number lets an older open that finishes late leave alone the opening state
        // of a newer one.
        openingSeq++;
        var open = OpenMatrix(body, key, openingSeq);
        // An open that has already finished needs no tracking.
        opening = open.IsCompleted ? null : open;
        return open;
    }

    private JsonArray SnapshotPoints() {
        JsonArray output = new();
        var seen = new HashSet<(double Lat, double Lng)>();

        void add(JsonNode? value) {
            var point = SMapPlanGeometry.LngLat(value);
            if (point is null || !double.IsFinite(point[0]) || !double.IsFinite(point[1])) {
                return;
            }
            var lat = point[1];
            var lng = point[0];
            if (seen.Add((lat, lng))) {
                output.Add(new JsonObject { ["lat"] = lat, ["lng"] = lng });
            }
        }

        foreach (var job in Current?.Jobs ?? new List<JsonObject>()) {
            add(job["location"]);
        }
        foreach (var vehicle in vehicles) {
            add(vehicle["start"]);
            add(vehicle["end"]);
        }
        return output;
    }

    private async Task<string?> OpenMatrix(JsonObject body, string key, int seq) {
        try {
            await Task.Yield();
            var created = await transport.SendAsync(HttpMethod.Post, MatrixPath, body, CancellationToken.None);
            var id = PlanJson.IdText(created.Data?["matrix"])
                ?? throw new SMapPlanException("sMap plan editor: the snapshot answer has no id", 0, null, null, null, null, null);
            if (IsDestroyed) {
                CloseMatrix(id);
                return null;
            }
            matrixRetryAt = null;
            // An open whose key has been replaced by a newer one is not installed as the current
            // snapshot; it is closed again, as after Destroy, and gives its caller no id.
            if (openingKey == key) {
                matrix = id;
                matrixKey = key;
                openedMatrix = id;
                openedPoints = (body["points"] as JsonArray ?? new JsonArray())
                    .OfType<JsonObject>()
                    .Select(p => (p["lat"]!.GetValue<double>(), p["lng"]!.GetValue<double>()))
                    .ToList();
            } else {
                CloseMatrix(id);
                return null;
            }
            Snapshot?.Invoke(this, new SMapPlanSnapshotEventArgs(
                "opened", id,
                expiresAt: PlanJson.Str(created.Data?["expires_at"]),
                node: PlanJson.Str(created.Data?["node"]))
            { Path = created.Path });
            return id;
        } catch (Exception e) when (e is SMapPlanException or OperationCanceledException) {
            // Any failure, including a cancellation, starts the 60 s cold period.
            matrixRetryAt = Options.Now() + SnapshotRetry;
            if (!IsDestroyed) {
                Snapshot?.Invoke(this, new SMapPlanSnapshotEventArgs(
                    "failed", null, exception: e as SMapPlanException
                    ?? new SMapPlanException(e.Message, 0, null, null, null, null, e)));
            }
            return null;
        } finally {
            // Only the newest open clears the opening state. A stale open finishing must not erase
            // a newer one that is still running.
            if (openingSeq == seq) {
                opening = null;
                openingKey = null;
            }
        }
    }

    private void CloseMatrix(string id) => Track(async () => {
        await Task.Yield();
        try {
            await transport.SendAsync(HttpMethod.Delete, MatrixPath + "/" + Uri.EscapeDataString(id), null, CancellationToken.None);
        } catch (Exception e) when (e is SMapPlanException or OperationCanceledException) {
        }
    });

    /// <summary>Keeps background snapshot work visible to <see cref="IdleAsync"/> until it finishes.</summary>
    private void Track(Func<Task> work) {
        backgroundSeq++;
        var key = backgroundSeq;
        background[key] = Finish(key, work());
    }

    private async Task Finish(int key, Task work) {
        // Finish runs on the caller's context, so the dictionary is changed on the same context
        // that IdleAsync reads from.
        await work;
        background.Remove(key);
    }

    #endregion

    /// <summary>Color for a vehicle: the shared palette, by its position in the vehicle list.</summary>
    public string ColorOf(string vehicleId, IReadOnlyList<string>? colors = null) {
        var palette = colors is { Count: > 0 } ? colors : SMapPlanColors.Routes;
        var ids = VehicleIds;
        // An unknown vehicle id is given the first colour. Example: with 3 colours, the vehicle at
        // index 4 gets colour 1.
        var i = Math.Max(0, ids.ToList().IndexOf(vehicleId));
        return palette[i % palette.Count];
    }

    internal (List<SMapPlanRoute> Routes, List<JsonObject> Jobs, SMapPlanResult? Result)? Shown =>
        Current is { } e ? (e.Routes, e.Jobs, e.Result) : null;

    internal IReadOnlyList<JsonObject> VehicleObjects => vehicles;

    /// <summary>The routes that dropping <paramref name="stopId"/> onto <paramref name="target"/> would
    /// give. They are computed with the same <c>SMapPlanEditing.DropEdit</c> as the real edit, against
    /// the shown routes, without the network and without raising <c>Changed</c>. Returns null when there
    /// is no plan or target, when the drop does nothing, or when the resequence is rejected.</summary>
    public IReadOnlyList<SMapPlanRoute>? DropRoutes(string stopId, SMapPlanDropTarget target) {
        if (Current is not { } e || target is not { } t) {
            return null;
        }
        var drop = SMapPlanEditing.DropEdit(e.Routes, stopId, t.VehicleId, t.Position);
        if (drop is null) {
            return null; // No host, or a self-move the commit path also no-ops on.
        }
        return drop.Stops is null
            ? SMapPlanEditing.ApplyMove(e.Routes, [stopId], drop.VehicleId, drop.Position)
            : TryResequence(e.Routes, drop.VehicleId, drop.Stops);

        static List<SMapPlanRoute>? TryResequence(
            List<SMapPlanRoute> routes, string vehicleId, IReadOnlyList<string> stops) {
            try {
                return SMapPlanEditing.ApplyResequence(routes, vehicleId, stops);
            } catch (SMapPlanException) {
                return null;
            }
        }
    }

    /// <summary>
    /// One history step. Routes, Result and Answer are filled in later by the answer to its priced
    /// request.
    /// </summary>
    private sealed class Entry {
        internal readonly SMapPlanEditKind Kind;
        internal List<SMapPlanRoute> Routes;
        internal List<JsonObject> Jobs;
        internal SMapPlanResult? Result;
        internal JsonNode? Answer;

        internal Entry(SMapPlanEditKind kind, List<SMapPlanRoute> routes, List<JsonObject> jobs) {
            Kind = kind;
            Routes = routes;
            Jobs = jobs;
        }
    }

    /// <summary>
    /// One request. Its identity in inflight or previewing decides whether its answer is still
    /// wanted.
    /// </summary>
    private sealed class Ticket {
        internal readonly SMapPlanEditKind Kind;
        internal Task<PlanAnswer>? Task;
        internal readonly CancellationTokenSource Cancel = new();

        internal Ticket(SMapPlanEditKind kind) {
            Kind = kind;
        }
    }

    private enum PointState { Plan, Sent, Ready }
}
