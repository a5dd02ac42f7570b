/*
 * Models a route plan, with vehicles, jobs, per-vehicle stop sequences and unassigned job ids, and
 * the solver's result. FromJson readers deep-clone incoming nodes, so the models never share nodes
 * with the parsed document. ToJson builds fresh nodes, so a plan can round-trip through JSON.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// One vehicle's ordered stop ids; two routes are equal when the vehicle and the stop sequence
/// match.
/// </summary>
public sealed class SMapPlanRoute : IEquatable<SMapPlanRoute>
{
    public string VehicleId { get; }
    public IReadOnlyList<string> Stops { get; }

    public SMapPlanRoute(string vehicleId, IEnumerable<string> stops, bool reverse = false)
    {
        VehicleId = vehicleId ?? throw new ArgumentNullException(nameof(vehicleId));
        var values = (stops ?? throw new ArgumentNullException(nameof(stops))).ToList();
        // With reverse set, the stops are stored already reversed, so Stops is always in driving
        // order.
        if (reverse) values.Reverse();
        Stops = values;
    }

    public static SMapPlanRoute? FromJson(JsonNode? json)
    {
        // An entry without a usable vehicle id yields null, and SMapPlan.FromJson drops it; stop
        // ids that do not read as text are dropped too.
        var vehicle = PlanJson.IdText(json?["vehicle_id"]);
        return vehicle == null
            ? null
            : new(vehicle,
                PlanJson.Items(json?["stops"]).Select(PlanJson.IdText).OfType<string>(),
                PlanJson.Truthy(json?["reverse"]));
    }

    /// <summary>
    /// No "reverse" key is written: the stops are already in final order, so reading this back
    /// gives an equal route.
    /// </summary>
    public JsonObject ToJson() => new() { ["vehicle_id"] = VehicleId, ["stops"] = PlanJson.Strings(Stops) };

    /// <summary>
    /// The copy keeps the vehicle and never reverses the new stops.
    /// </summary>
    internal SMapPlanRoute With(IEnumerable<string> stops) => new(VehicleId, stops);
    public bool Equals(SMapPlanRoute? other) =>
        other != null && VehicleId == other.VehicleId && Stops.SequenceEqual(other.Stops);

    public override bool Equals(object? obj) => Equals(obj as SMapPlanRoute);
    /// <summary>
    /// Hashing the stop count rather than the stops stays consistent with Equals, since equal
    /// sequences have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(VehicleId, Stops.Count);
    public override string ToString() => VehicleId + ": " + string.Join(", ", Stops);
}

public sealed class SMapPlan
{
    public IReadOnlyList<JsonObject> Vehicles { get; }
    public IReadOnlyList<JsonObject> Jobs { get; }
    public IReadOnlyList<SMapPlanRoute> Routes { get; }
    public IReadOnlyList<string> Unassigned { get; }
    public string? Region { get; }
    public string? Profile { get; }
    public string? DepartedAt { get; }

    public SMapPlan(
        IEnumerable<JsonObject> vehicles,
        IEnumerable<JsonObject> jobs,
        IEnumerable<SMapPlanRoute>? routes = null,
        IEnumerable<string>? unassigned = null,
        string? region = null,
        string? profile = null,
        string? departedAt = null)
    {
        Vehicles = (vehicles ?? throw new ArgumentNullException(nameof(vehicles))).ToList();
        Jobs = (jobs ?? throw new ArgumentNullException(nameof(jobs))).ToList();
        Routes = (routes ?? Array.Empty<SMapPlanRoute>()).ToList();
        Unassigned = (unassigned ?? Array.Empty<string>()).ToList();
        Region = region;
        Profile = profile;
        DepartedAt = departedAt;
    }

    public static SMapPlan FromJson(JsonNode? json)
    {
        // Both arrays are required, and a plan missing either throws. Routes, unassigned ids and
        // the text fields are optional.
        if (json?["vehicles"] is not JsonArray vehicles || json["jobs"] is not JsonArray jobs)
        {
            throw new SMapPlanException("sMap plan editor: a plan has vehicles and jobs");
        }
        // Non-object entries in vehicles and jobs are silently skipped, and the rest are
        // deep-cloned.
        return new([.. vehicles.OfType<JsonObject>().Select(v => (JsonObject)v.DeepClone())],
        [.. jobs.OfType<JsonObject>().Select(j => (JsonObject)j.DeepClone())],
        PlanJson.Items(json["routes"]).Select(SMapPlanRoute.FromJson).OfType<SMapPlanRoute>(),
        PlanJson.Items(json["unassigned"]).Select(PlanJson.IdText).OfType<string>(),
        PlanJson.Str(json["region"]), PlanJson.Str(json["profile"]), PlanJson.Str(json["departed_at"]));
    }

    public static SMapPlan FromJson(string json) =>
        FromJson(JsonNode.Parse(json ?? throw new ArgumentNullException(nameof(json))));

    public JsonObject ToJson()
    {
        var routes = new JsonArray();
        foreach (var route in Routes) routes.Add(route.ToJson());
        var value = new JsonObject
        {
            ["vehicles"] = PlanJson.Clones(Vehicles),
            ["jobs"] = PlanJson.Clones(Jobs),
            ["routes"] = routes,
            ["unassigned"] = PlanJson.Strings(Unassigned),
        };
        // Optional fields are written only when set, so a missing region stays missing after a
        // round trip.
        if (Region != null) value["region"] = Region;
        if (Profile != null) value["profile"] = Profile;
        if (DepartedAt != null) value["departed_at"] = DepartedAt;
        return value;
    }
}

public sealed class SMapPlanResult
{
    public IReadOnlyList<JsonObject> Routes { get; }
    public JsonObject? Summary { get; }

    public SMapPlanResult(IEnumerable<JsonObject> routes, JsonObject? summary)
    {
        Routes = routes.ToList();
        Summary = summary;
    }

    /// <summary>
    /// Missing or non-array routes give an empty list, and a missing or null summary gives null.
    /// </summary>
    internal static SMapPlanResult FromData(JsonNode? data)
    {
        var routes = PlanJson.Items(data?["routes"]).OfType<JsonObject>().Select(r => (JsonObject)r.DeepClone());
        var summary = PlanJson.NonNull(data?["summary"]) as JsonObject;
        return new(routes, summary == null ? null : (JsonObject)summary.DeepClone());
    }

    /// <summary>
    /// Returns the first route whose vehicle id matches as text, or null.
    /// </summary>
    public JsonObject? Route(string vehicleId) =>
        Routes.FirstOrDefault(route => PlanJson.IdText(route["vehicle_id"]) == vehicleId);
}
