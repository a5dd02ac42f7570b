/*
 * Wraps a move's insertion choice as a JSON object and reads typed values from it through PlanJson
 * helpers on each access, defaulting absent fields.
 */
namespace Dratarel.SMap;

using System.Text.Json.Nodes;

/// <summary>An edit that failed, by operation.</summary>
public sealed record SMapPlanEditorError(SMapPlanEditKind Kind, int Status, string? Code, string Message, string? Reason);

/// <summary>Where a stop sits on a pending move and what inserting there costs.</summary>
public sealed class SMapPlanChoice
{
    public JsonObject Json { get; }
    internal SMapPlanChoice(JsonObject json) => Json = json;

    public string VehicleId => PlanJson.IdText(Json["vehicle_id"]) ?? "";
    /// <summary>
    /// A missing position gives null, and a fractional one truncates toward zero, so 2.7 becomes 2.
    /// </summary>
    public int? Position => PlanJson.Number(Json["position"]) is { } p ? (int)p : null;
    public bool Feasible => PlanJson.Truthy(Json["feasible"]);
    public double AddedDistanceMeters => PlanJson.Number(Json["added_distance_meters"]) ?? 0;
    public double AddedDurationSeconds => PlanJson.Number(Json["added_duration_seconds"]) ?? 0;
    public string? Arrival => PlanJson.Str(Json["arrival"]);
    /// <summary>
    /// Each access builds a new list and skips entries that are not JSON objects.
    /// </summary>
    public IReadOnlyList<JsonObject> Violations => PlanJson.Items(Json["violations"]).OfType<JsonObject>().ToList();
}
