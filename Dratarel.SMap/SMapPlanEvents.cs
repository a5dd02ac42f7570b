/*
 * Defines the argument objects raised with plan events. A change carries the edit kind, the
 * resulting plan and result, the raw JSON answer, a pending flag and undo/redo availability. The
 * other objects carry a busy flag, an error with the edit kind it belongs to, a snapshot status
 * report, and a preview. Constructors are internal, and every property is fixed at construction
 * except the init-only Path values.
 */
using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

public sealed class SMapPlanChangeEventArgs : EventArgs
{
    internal SMapPlanChangeEventArgs(
        SMapPlanEditKind kind,
        SMapPlan plan,
        SMapPlanResult result,
        JsonNode answer,
        bool pending,
        bool canUndo,
        bool canRedo)
    {
        Kind = kind;
        Plan = plan;
        Result = result;
        // The node reference is stored as passed, so later changes to that node are visible
        // through Answer.
        Answer = answer;
        Pending = pending;
        CanUndo = canUndo;
        CanRedo = canRedo;
    }

    public SMapPlanEditKind Kind { get; }

    public SMapPlan Plan { get; }

    public SMapPlanResult Result { get; }

    public JsonNode Answer { get; }

    public bool Pending { get; }

    public bool CanUndo { get; }

    public bool CanRedo { get; }

    /// <summary>
    /// Set only through an object initializer after the constructor runs, and null when the creator
    /// supplies none.
    /// </summary>
    public SMapPlanPath? Path { get; init; }
}

public sealed class SMapPlanBusyEventArgs : EventArgs
{
    internal SMapPlanBusyEventArgs(bool busy)
    {
        Busy = busy;
    }

    public bool Busy { get; }
}

public sealed class SMapPlanErrorEventArgs : EventArgs
{
    internal SMapPlanErrorEventArgs(SMapPlanException exception, SMapPlanEditKind kind)
    {
        Exception = exception;
        Kind = kind;
    }

    public SMapPlanException Exception { get; }

    public SMapPlanEditKind Kind { get; }
}

public sealed class SMapPlanSnapshotEventArgs : EventArgs
{
    /// <summary>
    /// Only status and matrix are required. Expiry, node and exception default to null, so a report
    /// may carry an exception or none.
    /// </summary>
    internal SMapPlanSnapshotEventArgs(
        string status,
        string matrix,
        string? expiresAt = null,
        string? node = null,
        SMapPlanException? exception = null)
    {
        Status = status;
        Matrix = matrix;
        ExpiresAt = expiresAt;
        Node = node;
        Exception = exception;
    }

    public string Status { get; }

    public string Matrix { get; }

    public string? ExpiresAt { get; }

    public string? Node { get; }

    public SMapPlanException? Exception { get; }

    public SMapPlanPath? Path { get; init; }
}

public sealed class SMapPlanPreviewEventArgs : EventArgs
{
    internal SMapPlanPreviewEventArgs(SMapPlanPreview preview)
    {
        Preview = preview;
    }

    public SMapPlanPreview Preview { get; }
}
