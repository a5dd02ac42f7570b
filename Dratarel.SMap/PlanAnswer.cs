using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>One matrix transaction's answer — the status and the parsed body
/// (a null body for a non-JSON answer).</summary>
internal sealed record PlanAnswer(
    int Status, JsonNode? Body, string? Matrix, SMapPlanPath Path = SMapPlanPath.Standard)
{
    /// <summary>The body's <c>data</c> — the client's unwrap.</summary>
    internal JsonNode? Data => Body?["data"];
}

/// <summary>
/// One quiet-poll answer — a job status. Mirrors <see cref="PlanAnswer"/>
/// without the matrix transaction fields.
/// </summary>
internal sealed record PlanQuietAnswer(int Status, JsonNode? Body, bool Network)
{
    /// <summary>True when a 2xx body carries <c>data</c><c>.ready</c> true.</summary>
    internal bool Ready =>
        Status is >= 200 and < 300
        && (Body?["data"] as JsonObject ?? Body as JsonObject) is { } data
        && data["ready"] is JsonValue v
        && v.TryGetValue<bool>(out var ready)
        && ready;
}
