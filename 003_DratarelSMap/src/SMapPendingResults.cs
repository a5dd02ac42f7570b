namespace Dratarel.SMap;

using System.Text.Json.Nodes;

/// <summary>Correlates a request-scoped response to its caller by the message's numeric `id`. Delivers `value` on success and a <see cref="SMapException"/> when the message carries `error`. A message
/// that owns no matching `id` finds no waiting entry in <see cref="Complete"/>.</summary>
internal sealed class SMapPendingResults {
    private readonly Dictionary<int, TaskCompletionSource<JsonNode?>> waiting = [];

    private int next;

    /// <summary>Calls in flight.</summary>
    internal int Count => waiting.Count;

    /// <summary>Register a call. Take <c>id</c> before the send, so the response matches its caller however the bytes interleave.</summary>
    internal (int Id, Task<JsonNode?> Task) Start() {
        // Ids start at 1 and are never reused while the counter does not wrap.
        int id = ++next;
        // RunContinuationsAsynchronously keeps an awaiting caller's continuation off the thread
        // that resolves it, so callers never run inside Complete, Fail or FailAll while the
        // dictionary is mid-update.
        var waiter = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting[id] = waiter;
        return (id, waiter.Task);
    }

    /// <summary>Resolve the call a response correlates to. Returns false when nothing is waiting for it.</summary>
    internal bool Complete(JsonObject message)
    {
        // A missing, non-integer or already-settled id returns false, so a duplicate response
        // resolves nothing twice.
        if (message["id"] is not JsonValue v || !v.TryGetValue(out int id) || !waiting.Remove(id, out TaskCompletionSource<JsonNode?>? waiter)) {
            return false;
        }

        // `error` wins regardless of anything else in the message, so it resolves as a throw. Without `error` the call resolves with `value`, or null when it is absent.
        if (message["error"] is JsonValue e && e.TryGetValue(out string? reason)) {
            waiter.TrySetException(new SMapException(SMapErrorKind.Protocol, reason));
        } else {
            // DeepClone detaches the value from the message's node tree, so the caller gets a node
            // it can keep or reparent freely.
            waiter.TrySetResult(message["value"]?.DeepClone());
        }

        return true;
    }

    /// <summary>Fail one call the transport couldn't issue — its send rejected.</summary>
    internal void Fail(int id, SMapException e) {
        if (waiting.Remove(id, out TaskCompletionSource<JsonNode?>? waiter)) {
            waiter.TrySetException(e);
        }
    }

    /// <summary>Fail every unanswered call, so none hangs when responses to them can never arrive.</summary>
    internal void FailAll(SMapException e) {
        // Copy and clear before failing, so a continuation that starts a new call cannot modify
        // the dictionary while it is being enumerated.
        var outstanding = waiting.Values.ToList();
        waiting.Clear();

        foreach (TaskCompletionSource<JsonNode?> waiter in outstanding) {
            waiter.TrySetException(e);
        }
    }
}
