namespace Dratarel.SMap;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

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
