using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Paint and style of the plan map layer.</summary>
public static class SMapPlanColors
{
    /// <summary>
    /// Route colours are used in order from this list.
    /// </summary>
    public static IReadOnlyList<string> Routes { get; } = new[] { "#2563eb", "#dc2626", "#16a34a", "#9333ea", "#ea580c", "#0891b2", "#db2777", "#65a30d", "#4f46e5", "#b45309" };
    public const string Violated = "#b91c1c";
    public const string Locked = "#111827";
    public const string Unassigned = "#6b7280";
    public const string Drag = "#111827";
}

/// <summary>Plan overlay features, one list per kind — stops and unassigned jobs come first in <see cref="All" />.</summary>
public sealed class SMapPlanFeatures
{
    public List<JsonObject> Legs { get; } = new();
    public List<JsonObject> Starts { get; } = new();
    public List<JsonObject> Stops { get; } = new();
    public List<JsonObject> Unassigned { get; } = new();
    /// <summary>
    /// Stops and unassigned jobs come first, so a hit test sees them ahead of starts and legs.
    /// </summary>
    public IEnumerable<JsonObject> All => Stops.Concat(Unassigned).Concat(Starts).Concat(Legs);

    public static JsonObject Collection(IEnumerable<JsonObject> features) =>
        new() { ["type"] = "FeatureCollection", ["features"] = PlanJson.Clones(features) };
}

/// <summary>What a dragged stop may land on — another stop's position, or a leg or a start's gap.</summary>
public sealed record SMapPlanDropTarget(string VehicleId, int Position)
{
    public static SMapPlanDropTarget? Find(IEnumerable<JsonNode?> hits, string? dragged)
    {
        var all = hits.OfType<JsonObject>().ToList();
        // Stops take priority over legs and starts, and the dragged stop itself is never a target.
        foreach (var prop in all.Where(p => PlanJson.IdText(p["kind"]) == "stop" && PlanJson.IdText(p["id"]) != dragged))
        {
            // Hits without a vehicle id or a usable position are passed over.
            if (PlanJson.IdText(prop["vehicle_id"]) is not { } vehicle) continue;
            if (PositionOf(prop["position"]) is { } position) return new SMapPlanDropTarget(vehicle, position);
        }
        foreach (var prop in all.Where(p => PlanJson.IdText(p["kind"]) is "leg" or "start"))
        {
            if (PlanJson.IdText(prop["vehicle_id"]) is not { } vehicle) continue;
            if (PositionOf(prop["position"]) is { } position) return new SMapPlanDropTarget(vehicle, position);
        }
        return null;
    }

    /// <summary>
    /// Numeric positions are truncated toward zero; numeric strings are accepted too.
    /// </summary>
    private static int? PositionOf(JsonNode? n) => PlanJson.Number(n) is double number ? (int)number : int.TryParse(PlanJson.Str(n), out var i) ? i : null;
}

/// <summary>Options of the plan map layer.</summary>
public sealed class SMapPlanLayerOptions
{
    public string Id { get; set; } = "plan";
    /// <summary>Route colours, in order.</summary>
    public IReadOnlyList<string> Colors { get; set; } = SMapPlanColors.Routes;
    public bool Preview { get; set; } = true;
    public int ZIndex { get; set; } = 100;
}
