/*
 * The node replacement's route planning (see SMapNodeServer.cs): the plan editor's routes, computed
 * from the plan in each request. Legs are great-circle distances (SMapGeo) driven at a fixed speed;
 * an insert tries every position on every route and takes the cheapest; a refine orders each
 * route's free stops nearest first from the vehicle's start. Answers come as {"data": ...}, errors
 * as {"error": {"code", "message"}}.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Node;

internal static class SMapNodePlan
{
    /// <summary>Metres a second: 50 km/h.</summary>
    const double Speed = 50 / 3.6;

    internal static void Map(WebApplication app)
    {
        var matrices = new ConcurrentDictionary<string, DateTimeOffset>();
        app.MapGet("/plan/v1/config", () => Results.Json(new JsonObject()));
        app.MapPost("/v1/plan/matrix", (HttpContext c) =>
        {
            var id = Guid.NewGuid().ToString("N");
            var expires = matrices[id] = DateTimeOffset.UtcNow.AddMinutes(30);
            return Data(new JsonObject { ["matrix"] = id, ["expires_at"] = expires.ToString("O"), ["node"] = c.Request.Scheme + "://" + c.Request.Host });
        });
        app.MapPost("/v1/plan/matrix/{id}/points", (string id) =>
            matrices.ContainsKey(id) ? Data(new JsonObject { ["ready"] = true }) : Error(410, "MATRIX_EXPIRED", "no snapshot " + id));
        app.MapDelete("/v1/plan/matrix/{id}", (string id) => matrices.TryRemove(id, out _) ? Results.NoContent() : Error(404, "NOT_FOUND", "no snapshot " + id));
        app.MapPost("/v1/plan/{op}", async (string op, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (body is null) return Error(400, "BAD_REQUEST", "the body is a plan");
            var plan = new Plan(body);
            if (plan.Unknown(body) is { } unknown) return Error(422, "UNKNOWN_STOP", "no job " + unknown);
            JsonNode? answer;
            switch (op)
            {
                case "recost": answer = null; break;
                case "resequence":
                    plan.Routes[Text(body["vehicle_id"])] = Ids(body["stops"]);
                    answer = new JsonObject { ["changed"] = true };
                    break;
                case "move":
                    var moving = Ids(body["stops"]);
                    plan.Take(moving);
                    var target = plan.Route(Text(body["vehicle_id"]));
                    var at = body["position"] is JsonValue p ? Math.Clamp(p.GetValue<int>() - 1, 0, target.Count) : target.Count;
                    target.InsertRange(at, moving);
                    answer = new JsonObject { ["moved"] = new JsonArray([.. moving.Select(s => (JsonNode)s)]) };
                    break;
                case "remove":
                    plan.Take(Ids(body["stops"]));
                    answer = body["stops"]!.DeepClone();
                    break;
                case "insert":
                    answer = new JsonArray([.. (body["insert"] as JsonArray ?? []).OfType<JsonObject>().Select(job => (JsonNode)plan.Insert(job, body["limit"]?.GetValue<int>() ?? 3))]);
                    break;
                case "refine":
                    var only = body["vehicle_ids"] is JsonArray v ? Ids(v) : null;
                    var frozen = new HashSet<string>(Ids(body["freeze"]));
                    answer = plan.Refine(only, frozen);
                    break;
                default: return Error(404, "NOT_FOUND", "no plan operation " + op);
            }
            var data = plan.Result();
            var key = op switch { "remove" => "removed", "recost" => null, _ => op };
            if (key is not null) data[key] = answer;
            return Data(data);
        });
    }

    static IResult Data(JsonNode data) => Results.Json(new JsonObject { ["data"] = data });

    static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

    static string Text(JsonNode? n) => n?.ToString() ?? "";

    static List<string> Ids(JsonNode? n) => (n as JsonArray ?? []).Select(Text).ToList();

    sealed class Plan
    {
        readonly Dictionary<string, double[]?> places = new(StringComparer.Ordinal);
        readonly List<(string Id, double[]? Start, double[]? End)> vehicles;
        readonly DateTimeOffset? departed;
        internal readonly Dictionary<string, List<string>> Routes = new(StringComparer.Ordinal);

        internal Plan(JsonObject body)
        {
            vehicles = (body["vehicles"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(v => (Text(v["id"]), SMapPlanGeometry.LngLat(v["start"]), SMapPlanGeometry.LngLat(v["end"]))).ToList();
            foreach (var job in (body["jobs"] as JsonArray ?? []).OfType<JsonObject>()) places[Text(job["id"])] = SMapPlanGeometry.LngLat(job["location"]);
            foreach (var job in (body["insert"] as JsonArray ?? []).OfType<JsonObject>()) places[Text(job["id"])] = SMapPlanGeometry.LngLat(job["location"]);
            foreach (var v in vehicles) Routes[v.Id] = [];
            foreach (var route in (body["routes"] as JsonArray ?? []).OfType<JsonObject>()) Routes[Text(route["vehicle_id"])] = Ids(route["stops"]);
            departed = DateTimeOffset.TryParse(body["departed_at"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
        }

        /// <summary>The first stop an edit or a route names that is no job of the plan.</summary>
        internal string? Unknown(JsonObject body) =>
            Routes.Values.SelectMany(s => s).Concat(Ids(body["stops"])).FirstOrDefault(id => !places.ContainsKey(id));

        internal List<string> Route(string vehicle) => Routes.TryGetValue(vehicle, out var r) ? r : Routes[vehicle] = [];

        internal void Take(IEnumerable<string> stops)
        {
            var gone = new HashSet<string>(stops);
            foreach (var route in Routes.Values) route.RemoveAll(gone.Contains);
        }

        (double[]? Start, double[]? End) Ends(string vehicle) => vehicles.FirstOrDefault(v => v.Id == vehicle) is var v ? (v.Start, v.End) : (null, null);

        /// <summary>The legs of a route, start to end, in metres.</summary>
        List<double> Legs(string vehicle, IReadOnlyList<string> stops)
        {
            var (start, end) = Ends(vehicle);
            var points = new List<double[]?> { start };
            points.AddRange(stops.Select(s => places.GetValueOrDefault(s)));
            if (end is not null) points.Add(end);
            var legs = new List<double>();
            // A leg with an unknown end counts 0, so leg i always ends at stop i.
            for (int i = 1; i < points.Count; i++)
                legs.Add(points[i - 1] is { } a && points[i] is { } b ? SMapGeo.Distance(a, b) : 0);
            return legs;
        }

        double Length(string vehicle, IReadOnlyList<string> stops) => Legs(vehicle, stops).Sum();

        internal JsonObject Insert(JsonObject job, int limit)
        {
            var id = Text(job["id"]);
            Take([id]);
            var choices = Routes.SelectMany(r => Enumerable.Range(0, r.Value.Count + 1).Select(at =>
            {
                var tried = r.Value.ToList();
                tried.Insert(at, id);
                var added = Length(r.Key, tried) - Length(r.Key, r.Value);
                return (Vehicle: r.Key, Position: at + 1, Added: added);
            })).OrderBy(c => c.Added).ThenBy(c => c.Vehicle, StringComparer.Ordinal).Take(Math.Max(1, limit)).ToList();
            if (choices.Count == 0) return new JsonObject { ["job"] = id, ["placed"] = false, ["reason"] = "no_vehicle", ["choices"] = new JsonArray() };
            Route(choices[0].Vehicle).Insert(choices[0].Position - 1, id);
            return new JsonObject
            {
                ["job"] = id,
                ["placed"] = true,
                ["choices"] = new JsonArray([.. choices.Select(c => (JsonNode)new JsonObject
                {
                    ["vehicle_id"] = c.Vehicle, ["position"] = c.Position, ["feasible"] = true,
                    ["added_distance_meters"] = Math.Round(c.Added), ["added_duration_seconds"] = Math.Round(c.Added / Speed),
                })]),
            };
        }

        internal JsonObject Refine(List<string>? only, HashSet<string> frozen)
        {
            int moved = 0;
            foreach (var (vehicle, stops) in Routes.Where(r => only is null || only.Contains(r.Key)).ToList())
            {
                // Frozen stops keep their places; the free ones fill the other places nearest first.
                var free = stops.Where(s => !frozen.Contains(s)).ToList();
                var ordered = new List<string>();
                var at = Ends(vehicle).Start;
                while (free.Count > 0)
                {
                    var here = at;
                    var next = free.OrderBy(s => here is null || places.GetValueOrDefault(s) is not { } p ? 0 : SMapGeo.Distance(here, p)).First();
                    free.Remove(next);
                    ordered.Add(next);
                    at = places.GetValueOrDefault(next) ?? at;
                }
                var queue = new Queue<string>(ordered);
                var result = stops.Select(s => frozen.Contains(s) ? s : queue.Dequeue()).ToList();
                if (Length(vehicle, result) < Length(vehicle, stops))
                {
                    moved += result.Where((s, i) => s != stops[i]).Count();
                    Routes[vehicle] = result;
                }
            }
            return new JsonObject { ["changed"] = moved > 0, ["moved"] = moved };
        }

        internal JsonObject Result()
        {
            var routes = new JsonArray();
            double distance = 0, duration = 0;
            int count = 0;
            foreach (var (vehicle, stops) in Routes)
            {
                var legs = Legs(vehicle, stops);
                var start = Ends(vehicle).Start;
                double driven = 0;
                var shown = new JsonArray();
                if (start is not null) shown.Add(new JsonObject { ["type"] = "start" });
                // Leg i ends at stop i; the leg after the last stop ends at the vehicle's end.
                for (int i = 0; i < legs.Count; i++)
                {
                    driven += legs[i];
                    var stop = i < stops.Count ? new JsonObject { ["id"] = stops[i], ["type"] = "job", ["reachable"] = true } : new JsonObject { ["type"] = "end" };
                    if (departed is { } d) stop["arrival"] = d.UtcDateTime.AddSeconds(Math.Round(driven / Speed)).ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
                    shown.Add(stop);
                }
                var length = legs.Sum();
                routes.Add(new JsonObject
                {
                    ["vehicle_id"] = vehicle, ["distance_meters"] = Math.Round(length), ["duration_seconds"] = Math.Round(length / Speed),
                    ["violation_count"] = 0, ["unreachable_legs"] = 0, ["stops"] = shown,
                });
                distance += Math.Round(length);
                duration += Math.Round(length / Speed);
                count += stops.Count;
            }
            var placed = new HashSet<string>(Routes.Values.SelectMany(s => s));
            return new JsonObject
            {
                ["plan"] = new JsonObject
                {
                    ["routes"] = new JsonArray([.. Routes.Select(r => (JsonNode)new JsonObject { ["vehicle_id"] = r.Key, ["stops"] = new JsonArray([.. r.Value.Select(s => (JsonNode)s)]) })]),
                },
                ["routes"] = routes,
                ["unassigned"] = new JsonArray([.. places.Keys.Where(id => !placed.Contains(id)).Select(id => (JsonNode)id)]),
                ["summary"] = new JsonObject
                {
                    ["distance_meters"] = distance, ["duration_seconds"] = duration, ["tasks"] = count, ["violation_count"] = 0, ["unreachable_legs"] = 0,
                },
            };
        }
    }
}
