namespace Dratarel.SMap;

/// <summary>
/// The map events: subscription, delivery, and replay of the recorded <see cref="SMapEventType.Unavailable"/> event
/// (it is replayed to a listener registered later).
/// </summary>
internal sealed class SMapEventRegistry
{
    private readonly Dictionary<SMapEventType, List<(Action<SMapEvent> Listener, bool Prevent)>> listeners = new();

    /// <summary>A listener throwing an exception is handed to this handler, so fan-out reaches every listener and the host app.</summary>
    internal event Action<Exception>? ListenerFailed;

    /// <summary>Registers a listener. Returns <see langword="true"/> (never for <see cref="SMapEventType.Unavailable"/>) when the kind had no listener before or its prevent-default state changed.</summary>
    internal bool On(SMapEventType type, Action<SMapEvent> listener, bool prevent)
    {
        ArgumentNullException.ThrowIfNull(listener);
        // The prevent-default state is read before the add so the return value can report a change
        // caused by this listener.
        var before = Prevents(type);
        if (!listeners.TryGetValue(type, out var list))
        {
            list = [];
            listeners[type] = list;
        }

        var wasEmpty = list.Count == 0;
        list.Add((listener, prevent));
        // The recorded Unavailable event is replayed only to the listener just added; the earlier
        // listeners already received it.
        if (type == SMapEventType.Unavailable)
        {
            var recorded = UnavailableEvent;
            if (recorded is not null)
                Call(listener, recorded);
        }

        // Unavailable is excluded, so adding its first listener never reports a change.
        return type != SMapEventType.Unavailable && (wasEmpty || Prevents(type) != before);
    }

    /// <summary>Removes a listener; returns <see langword="true"/> (never for <see cref="SMapEventType.Unavailable"/>) when the kind has no listener left or its prevent-default state changed.</summary>
    internal bool Off(SMapEventType type, Action<SMapEvent> listener)
    {
        if (!listeners.TryGetValue(type, out var list))
            return false;
        var before = Prevents(type);
        // Only the first matching entry is removed, so a listener added twice must be removed
        // twice.
        var index = list.FindIndex(x => x.Listener == listener);
        if (index < 0)
            return false;

        list.RemoveAt(index);
        return type != SMapEventType.Unavailable && (list.Count == 0 || Prevents(type) != before);
    }

    /// <summary>One-shot delivery: resolves at the next event of type then unsubscribes; <paramref name="listen"/> receives the result of registering the listener.</summary>
    internal Task<SMapEvent> OnceAsync(SMapEventType type, out bool listen)
    {
        // Continuations run asynchronously, so awaiting code does not run inside the Fire loop
        // while the listener list is in use.
        var tcs = new TaskCompletionSource<SMapEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<SMapEvent>? once = null;
        // The lambda removes itself before completing, so a second event fired during the
        // continuation cannot reach it again.
        once = e =>
        {
            Off(type, once!);
            tcs.TrySetResult(e);
        };
        // For Unavailable with an event already recorded, the task completes during this call.
        listen = On(type, once, prevent: false);
        return tcs.Task;
    }

    /// <summary>Whether the event kind has a listener.</summary>
    internal bool Has(SMapEventType type) => listeners.TryGetValue(type, out var l) && l.Count > 0;

    /// <summary>Whether type has a prevent-default listener.</summary>
    internal bool Prevents(SMapEventType type) =>
        listeners.TryGetValue(type, out var list) && list.Any(x => x.Prevent);

    /// <summary>The event kinds that have listeners, excluding <see cref="SMapEventType.Unavailable"/>.</summary>
    internal IEnumerable<SMapEventType> Listened =>
        listeners.Where(kv => kv.Value.Count > 0 && kv.Key != SMapEventType.Unavailable).Select(kv => kv.Key);

    /// <summary>The recorded <see cref="SMapEventType.Unavailable"/> event; set by the first one fired.</summary>
    internal SMapEvent? UnavailableEvent { get; private set; }

    /// <summary>Fan-out. A later Unavailable does not overwrite and fan out again.</summary>
    internal void Fire(SMapEvent e)
    {
        if (e.Kind == SMapEventType.Unavailable)
        {
            // Only the first Unavailable is kept and delivered; later ones are dropped without
            // notifying anyone.
            if (UnavailableEvent is not null)
                return;
            UnavailableEvent = e;
        }

        if (!listeners.TryGetValue(e.Kind, out var list))
            return;
        // A snapshot is iterated so that listeners calling On or Off during delivery do not alter
        // the loop; a listener removed mid-delivery still receives this event.
        foreach (var (l, _) in list.ToList()) // 回調中の購読変更に耐える
            Call(l, e);
    }

    /// <summary>Calls a listener, handing any exception it throws (other than out of memory) to <see cref="ListenerFailed"/>.</summary>
    private void Call(Action<SMapEvent> l, SMapEvent e)
    {
        try
        {
            l(e);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ListenerFailed?.Invoke(ex);
        }
    }
}
