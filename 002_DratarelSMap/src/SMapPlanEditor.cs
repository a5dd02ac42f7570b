namespace Dratarel.SMap;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>
/// One vehicle's route on the sMap plan editor: the vehicle id and its ordered stop ids.
/// </summary>
public sealed class SMapPlanRoute : IEquatable<SMapPlanRoute>
{
    public string VehicleId { get; }
    public IReadOnlyList<string> Stops { get; }

    /// <summary>
    /// The stop list is copied, so later changes to the source do not show here. With reverse set,
    /// stops are stored last to first.
    /// </summary>
    public SMapPlanRoute(string vehicleId, IEnumerable<string> stops, bool reverse = false)
    {
        VehicleId = vehicleId ?? throw new ArgumentNullException(nameof(vehicleId));
        var list = (stops ?? throw new ArgumentNullException(nameof(stops))).ToList();
        if (reverse) list.Reverse();
        Stops = list;
    }

    public static SMapPlanRoute? FromJson(JsonNode? json)
    {
        // A route without a readable vehicle id is dropped by returning null. Stops whose id
        // cannot be read are skipped.
        var v = PlanJson.IdText(json?["vehicle_id"]);
        if (v is null) return null;
        var stops = PlanJson.Items(json?["stops"]).Select(PlanJson.IdText).OfType<string>();
        return new SMapPlanRoute(v, stops, PlanJson.Truthy(json?["reverse"]));
    }

    /// <summary>
    /// The reverse flag is not written, because the stops are already stored in their final order.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["vehicle_id"] = VehicleId, ["stops"] = PlanJson.Strings(Stops),
    };

    internal SMapPlanRoute With(IEnumerable<string> stops) => new(VehicleId, stops);
    public bool Equals(SMapPlanRoute? other) => other is not null && VehicleId == other.VehicleId
        && Stops.SequenceEqual(other.Stops);
    public override bool Equals(object? obj) => Equals(obj as SMapPlanRoute);
    /// <summary>
    /// Only the vehicle id and stop count are hashed. Routes that are equal by Equals always hash
    /// alike, while different orders of the same stops may collide.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(VehicleId);
        hash.Add(Stops.Count);
        return hash.ToHashCode();
    }
    public override string ToString() => $"{VehicleId}: {string.Join(", ", Stops)}";
}

/// <summary>The data the plan editor receives.</summary>
public sealed class SMapPlan
{
    public IReadOnlyList<JsonObject> Vehicles { get; }
    public IReadOnlyList<JsonObject> Jobs { get; }
    public IReadOnlyList<SMapPlanRoute> Routes { get; }
    public IReadOnlyList<string> Unassigned { get; }
    public string? Region { get; }
    public string? Profile { get; }
    public string? DepartedAt { get; }

    public SMapPlan(IEnumerable<JsonObject> vehicles, IEnumerable<JsonObject> jobs,
                    IEnumerable<SMapPlanRoute>? routes = null, IEnumerable<string>? unassigned = null,
                    string? region = null, string? profile = null, string? departedAt = null)
    {
        Vehicles = (vehicles ?? throw new ArgumentNullException(nameof(vehicles))).ToList();
        Jobs = (jobs ?? throw new ArgumentNullException(nameof(jobs))).ToList();
        Routes = (routes ?? []).ToList();
        Unassigned = (unassigned ?? []).ToList();
        Region = region;
        Profile = profile;
        DepartedAt = departedAt;
    }

    /// <summary>Reads a plan; vehicles and jobs are required, the other keys are optional.</summary>
    public static SMapPlan FromJson(JsonNode? json)
    {
        // Missing vehicles or jobs are an error. Routes, unassigned stops and the text fields may
        // be absent and then default to empty or null.
        if (json?["vehicles"] is not JsonArray vehicles || json["jobs"] is not JsonArray jobs)
            throw new SMapPlanException("sMap plan editor: a plan has vehicles and jobs");
        // Vehicle and job objects are deep-cloned, since a JsonNode can have only one parent and
        // the plan must not share nodes with the caller's tree. Non-object entries are skipped.
        return new(vehicles.OfType<JsonObject>().Select(v => (JsonObject)v.DeepClone()),
            jobs.OfType<JsonObject>().Select(j => (JsonObject)j.DeepClone()),
            PlanJson.Items(json["routes"]).Select(SMapPlanRoute.FromJson).OfType<SMapPlanRoute>(),
            PlanJson.Items(json["unassigned"]).Select(PlanJson.IdText).OfType<string>(),
            PlanJson.Str(json["region"]), PlanJson.Str(json["profile"]),
            PlanJson.Str(json["departed_at"]));
    }

    public static SMapPlan FromJson(string json) => FromJson(JsonNode.Parse(json ?? throw new ArgumentNullException(nameof(json))));

    public JsonObject ToJson()
    {
        var routes = new JsonArray();
        foreach (var r in Routes) routes.Add(r.ToJson());
        var json = new JsonObject
        {
            ["vehicles"] = PlanJson.Clones(Vehicles), ["jobs"] = PlanJson.Clones(Jobs), ["routes"] = routes,
            ["unassigned"] = PlanJson.Strings(Unassigned),
        };
        // Null optional fields are left out rather than written as JSON null, which matches how
        // FromJson reads them.
        if (Region is not null) json["region"] = Region;
        if (Profile is not null) json["profile"] = Profile;
        if (DepartedAt is not null) json["departed_at"] = DepartedAt;
        return json;
    }
}

/// <summary>A preview of the plan: its routes and summary.</summary>
public sealed class SMapPlanResult
{
    public IReadOnlyList<JsonObject> Routes { get; }
    public JsonObject? Summary { get; }

    public SMapPlanResult(IEnumerable<JsonObject> routes, JsonObject? summary)
    {
        Routes = routes.ToList();
        Summary = summary;
    }

    internal static SMapPlanResult FromData(JsonNode? data)
    {
        var routes = PlanJson.Items(data?["routes"]).OfType<JsonObject>().Select(r => (JsonObject)r.DeepClone());
        // A summary that is not an object, including JSON null, becomes null.
        return new(routes, PlanJson.NonNull(data?["summary"]) is JsonObject s ? (JsonObject)s.DeepClone() : null);
    }

    /// <summary>
    /// Returns the first preview route whose id text matches, or null if none does.
    /// </summary>
    public JsonObject? Route(string vehicleId) =>
        Routes.FirstOrDefault(r => PlanJson.IdText(r["vehicle_id"]) == vehicleId);
}

public static class SMapPlanEditKinds
{
    /// <summary>The operation name, in lower case.</summary>
    public static string Name(this SMapPlanEditKind kind) => kind.ToString().ToLowerInvariant();
}

/// <summary>What a successful edit produced: the new plan, the preview computed for
/// it, and the raw answer.</summary>
public sealed record SMapPlanEditResult(SMapPlanEditKind Kind, SMapPlan Plan, SMapPlanResult Result, JsonNode Answer)
{
    public SMapPlanPath? Path { get; init; }
}

/// <summary>A failed plan edit, with the status, code, reason and details when known.</summary>
public sealed class SMapPlanException : Exception
{
    public int Status { get; }
    public string? Code { get; }
    public string? Reason { get; }
    public JsonNode? Details { get; }
    public string? Path { get; }
    public SMapPlanPath? Via { get; init; }

    public SMapPlanException(string message, int status = 0, string? code = null, string? reason = null,
                             JsonNode? details = null, string? path = null, Exception? inner = null)
        : base(message, inner) { Status = status; Code = code; Reason = reason; Details = details; Path = path; }
}
