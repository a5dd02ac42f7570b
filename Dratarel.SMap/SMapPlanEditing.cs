/*
 * Computes route edits for a plan of vehicle routes, each identified by VehicleId and holding an
 * ordered list of stop ids with 1-based positions. Each edit copies the list it is given into a
 * new list rather than modifying its input. DropEdit turns a drag onto a route and position into
 * an SMapPlanDrop, whose two shapes match the inputs of ApplyResequence (a full stop order) and
 * ApplyMove (a position). PlanJson reads ids, strings and numbers out of JsonNode trees, returning
 * null for nodes of the wrong kind.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>A pending drop: either the new stop order of a route, or a move of the stop to a position.</summary>
public sealed record SMapPlanDrop(string VehicleId, IReadOnlyList<string>? Stops, int? Position);

/// <summary>The bare route-state edits behind the plan editor (move, remove, resequence).</summary>
public static class SMapPlanEditing
{
    /// <summary>
    /// Adds an empty route for each vehicle that has a readable id and no route yet. A vehicle id
    /// repeated in the input is added only once, because each added route is matched on later
    /// passes.
    /// </summary>
    public static List<SMapPlanRoute> WithAllVehicles(IEnumerable<SMapPlanRoute> routes, IEnumerable<JsonObject> vehicles)
    {
        var result = routes.ToList();
        foreach (var vehicle in vehicles)
        {
            var id = PlanJson.IdText(vehicle["id"]);
            if (id is not null && !result.Any(r => r.VehicleId == id)) result.Add(new SMapPlanRoute(id, Array.Empty<string>(), false));
        }
        return result;
    }

    /// <summary>
    /// Jobs without a readable id are skipped. The order of the remaining jobs is kept, and a
    /// repeated job id appears once for each occurrence.
    /// </summary>
    public static List<string> Unassigned(IEnumerable<JsonObject> jobs, IEnumerable<SMapPlanRoute> routes)
    {
        var on = new HashSet<string>(routes.SelectMany(r => r.Stops));
        return jobs.Select(j => PlanJson.IdText(j["id"])).OfType<string>().Where(id => !on.Contains(id)).ToList();
    }

    /// <summary>
    /// Returns the first route holding the id and its 1-based position: for routes [[a],[b,c]], id
    /// c gives (1, its vehicle, 2).
    /// </summary>
    public static (int Route, string VehicleId, int Position)? Find(IReadOnlyList<SMapPlanRoute> routes, string id)
    {
        for (var i = 0; i < routes.Count; i++)
        {
            var at = routes[i].Stops.ToList().IndexOf(id);
            if (at >= 0) return (i, routes[i].VehicleId, at + 1);
        }
        return null;
    }

    /// <summary>The routes with one route's stop order replaced.</summary>
    public static List<SMapPlanRoute> ApplyResequence(IReadOnlyList<SMapPlanRoute> routes, string vehicleId, IReadOnlyList<string> stops)
    {
        var result = routes.ToList();
        var at = result.FindIndex(r => r.VehicleId == vehicleId);
        if (at < 0) throw new SMapPlanException($"sMap plan editor: no route of vehicle {vehicleId}");
        // The counts and sorted contents must match, so repeated ids are compared as a multiset:
        // [a,b] against [b,a] passes, and [a,a] against [a,b] fails.
        if (stops.Count != result[at].Stops.Count || !stops.OrderBy(s => s, StringComparer.Ordinal).SequenceEqual(result[at].Stops.OrderBy(s => s, StringComparer.Ordinal)))
            throw new SMapPlanException("sMap plan editor: a new order holds every stop of the route once, and no other");
        result[at] = result[at].With(stops);
        return result;
    }

    /// <summary>Move stops to another route (or a new one), at a 1-based position — appended when absent.</summary>
    public static List<SMapPlanRoute> ApplyMove(IReadOnlyList<SMapPlanRoute> routes, IReadOnlyList<string> stops, string vehicleId, int? position)
    {
        var moving = new HashSet<string>(stops);
        // The moving stops are taken off every route first, including the target route, so a stop
        // moved within its own route is not doubled.
        var result = routes.Select(r => r.With(r.Stops.Where(s => !moving.Contains(s)))).ToList();
        var index = result.FindIndex(r => r.VehicleId == vehicleId);
        if (index < 0)
        {
            result.Add(new SMapPlanRoute(vehicleId, Array.Empty<string>(), false));
            index = result.Count - 1;
        }
        var target = result[index].Stops.ToList();
        // Clamps to the list bounds: with target [a,b,c], position 2 gives index 1 and [a,x,b,c],
        // 0 gives the front, and 9 appends.
        var at = position is { } p ? Math.Max(0, Math.Min(target.Count, p - 1)) : target.Count;
        target.InsertRange(at, stops);
        result[index] = result[index].With(target);
        return result;
    }

    public static List<SMapPlanRoute> ApplyRemove(IReadOnlyList<SMapPlanRoute> routes, IReadOnlyList<string> stops)
    {
        // All ids are checked before anything is dropped, so one unknown id throws without
        // producing a partial edit.
        foreach (var id in stops)
            if (Find(routes, id) is null) throw new SMapPlanException($"sMap plan editor: {id} is on no route");
        var dropped = new HashSet<string>(stops);
        return routes.Select(r => r.With(r.Stops.Where(s => !dropped.Contains(s)))).ToList();
    }

    /// <summary>What dropping <paramref name="stopId" /> onto a position means — a reorder of its own route or a move of the stop.</summary>
    public static SMapPlanDrop? DropEdit(IReadOnlyList<SMapPlanRoute> routes, string stopId, string vehicleId, int position)
    {
        var origin = Find(routes, stopId);
        var target = routes.FirstOrDefault(r => r.VehicleId == vehicleId);
        var stops = target?.Stops.Count ?? 0;
        if (origin is { } from && from.VehicleId == vehicleId && target is not null)
        {
            var reordered = target.Stops.ToList();
            reordered.RemoveAt(from.Position - 1);
            // The wanted position is clamped to the range 1 to count+1, and it is decremented when
            // the stop came from earlier in the route, because removing it shifted later stops up
            // by one. For [a,b,c], dragging a (position 1) to 3 gives wanted 2 and the order
            // [b,a,c].
            var wanted = Math.Max(1, Math.Min(position, stops + 1));
            if (from.Position < wanted) wanted--;
            reordered.Insert(wanted - 1, stopId);
            // A drop that leaves the order unchanged yields null, meaning there is no edit.
            return reordered.SequenceEqual(target.Stops) ? null : new SMapPlanDrop(vehicleId, reordered, null);
        }
        var at = Math.Max(1, position);
        // A position past the end of the target route, or any position on a route that does not
        // exist, becomes null, so the stop is appended.
        return new SMapPlanDrop(vehicleId, null, at <= stops ? at : null);
    }

    /// <summary>
    /// On the same route, a target after the origin gets one extra place, which matches the
    /// decrement DropEdit applies in that case. For example, from 1 and to 3 gives 5, while from 3
    /// and to 1 gives 2.
    /// </summary>
    public static int DropPosition(bool sameRoute, int from, int to) => sameRoute ? (to <= from ? to + 1 : to + 2) : to + 1;
}

/// <summary>JSON accessors shared by the plan editor and the overlay painting.</summary>
internal static class PlanJson
{
    /// <summary>
    /// Numbers become text so that numeric and string ids compare alike. Booleans, objects and
    /// arrays yield null.
    /// </summary>
    internal static string? IdText(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
        System.Text.Json.JsonValueKind.Number => NumberText(Num(v)),
        _ => null,
    } : null;

    /// <summary>
    /// An integral value below 1e15 prints without a fraction: 42.0 gives "42" and 1.5 gives "1.5".
    /// Invariant culture keeps the decimal point culture-independent.
    /// </summary>
    private static string NumberText(double number) => Math.Abs(number) < 1e15 && number == Math.Floor(number)
        ? ((long)number).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : number.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    internal static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
    internal static double? Number(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? Num(v) : null;
    /// <summary>
    /// Tries the common CLR number types in turn and falls back to parsing the raw JSON text.
    /// </summary>
    private static double Num(JsonValue v) => v.TryGetValue<double>(out var d) ? d : v.TryGetValue<int>(out var i) ? i : v.TryGetValue<long>(out var l) ? l : v.TryGetValue<decimal>(out var m) ? (double)m : v.TryGetValue<float>(out var f) ? f : double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
    // JS truthiness: absent, null, false, empty and zero count as unset.
    internal static bool Truthy(JsonNode? n) => n is not null && (n is not JsonValue v || v.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        System.Text.Json.JsonValueKind.Undefined => false,
        System.Text.Json.JsonValueKind.Null => false,
        System.Text.Json.JsonValueKind.Number => Num(v) != 0,
        System.Text.Json.JsonValueKind.String => v.GetValue<string>().Length > 0,
        _ => true,
    });
    internal static bool IsFalse(JsonNode? n) => n is JsonValue { } v && v.GetValueKind() == System.Text.Json.JsonValueKind.False;
    /// <summary>
    /// Treats a missing node the same as a JSON null.
    /// </summary>
    internal static bool IsNull(JsonNode? n) => n is null || n is JsonValue { } v && v.GetValueKind() == System.Text.Json.JsonValueKind.Null;
    internal static JsonNode? NonNull(JsonNode? n) => IsNull(n) ? null : n;
    /// <summary>
    /// Any non-array, including null, yields an empty list.
    /// </summary>
    internal static IReadOnlyList<JsonNode?> Items(JsonNode? n) => n is JsonArray a ? a.ToList() : Array.Empty<JsonNode?>();
    internal static JsonNode? Clone(JsonNode? n) => n?.DeepClone();
    internal static JsonArray Strings(IEnumerable<string> values) { var a = new JsonArray(); foreach (var v in values) a.Add(JsonValue.Create(v)); return a; }
    /// <summary>
    /// Each node is deep-cloned, because a System.Text.Json node that already has a parent cannot
    /// be added to another array.
    /// </summary>
    internal static JsonArray Clones(IEnumerable<JsonNode?> nodes) { var a = new JsonArray(); foreach (var n in nodes) a.Add(n?.DeepClone()); return a; }
    /// <summary>
    /// A missing node and a JSON null count as equal.
    /// </summary>
    internal static bool Same(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(NonNull(a), NonNull(b));
}
