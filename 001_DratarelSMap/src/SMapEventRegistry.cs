/*
 * Keeps the map's event listeners per event type, each with a flag that asks for the event to be
 * prevented, and hands fired events to them. On and Off return true only when something about a
 * type changed: it gained its first listener, lost its last one, or its preventing state flipped;
 * the Unavailable type always returns false. The first Unavailable event is kept and given to
 * listeners that register later, and any later one is dropped. OnceAsync is built from On and Off,
 * and Fire reaches every listener through Call, which reports exceptions through ListenerFailed
 * instead of stopping dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Dratarel.SMap;

namespace Dratarel.SMap;

internal sealed class SMapEventRegistry {
    /// <summary>
    /// Listeners in registration order; the same delegate may be added more than once and then runs
    /// once per entry.
    /// </summary>
    readonly Dictionary<SMapEventType, List<(Action<SMapEvent> Listener, bool Prevent)>> listeners = new();

    internal SMapEvent? UnavailableEvent { get; private set; }

    /// <summary> Raised with the exception a listener threw; the other listeners still run. </summary>
    internal event Action<Exception>? ListenerFailed;

    internal bool On(SMapEventType type, Action<SMapEvent> listener, bool prevent) {
        ArgumentNullException.ThrowIfNull(listener);

        // Read before adding, so a change in preventing state can be detected afterwards.
        var wasPreventing = Prevents(type);

        if (!listeners.TryGetValue(type, out var list))
            listeners[type] = list = [];

        var firstListener = list.Count == 0;

        list.Add((listener, prevent));

        if (type == SMapEventType.Unavailable && UnavailableEvent is { } e)
            Call(listener, e);    // The reason is kept; a late listener still hears it.

        // Example: On(Click, a, false) returns true as the first listener; On(Click, b, true)
        // returns true because preventing flips; a third preventing listener returns false.
        return type != SMapEventType.Unavailable && (firstListener || Prevents(type) != wasPreventing);
    }

    internal bool Off(SMapEventType type, Action<SMapEvent> listener) {
        if (!listeners.TryGetValue(type, out var list)) return false;

        var wasPreventing = Prevents(type);

        // Matches by delegate equality and removes only the first match, so a listener added twice
        // needs two Off calls.
        var index = list.FindIndex(x => x.Listener == listener);
        if (index < 0) return false;

        list.RemoveAt(index);
        return type != SMapEventType.Unavailable && (list.Count == 0 || Prevents(type) != wasPreventing);
    }

    internal Task<SMapEvent> OnceAsync(SMapEventType type, out bool listen) {
        var tcs = new TaskCompletionSource<SMapEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<SMapEvent>? once = null;
        // Removes itself before completing the task, so it runs at most once, and
        // RunContinuationsAsynchronously keeps awaiting code from running inside Fire.
        once = e => { Off(type, once!); tcs.TrySetResult(e); };
        // If Unavailable already fired, On calls the listener at once, so the task is already
        // complete and listen is false.
        listen = On(type, once, false);
        return tcs.Task;
    }

    internal bool Has(SMapEventType type) => listeners.TryGetValue(type, out var list) && list.Count > 0;

    internal bool Prevents(SMapEventType type)
        => listeners.TryGetValue(type, out var list) && list.Any(x => x.Prevent);

    internal IEnumerable<SMapEventType> Listened
        => listeners.Where(kv => kv.Value.Count > 0 && kv.Key != SMapEventType.Unavailable).Select(kv => kv.Key);

    internal void Fire(SMapEvent e) {
        if (e.Kind == SMapEventType.Unavailable) {
            if (UnavailableEvent is not null) return;    // One map, one unavailable.
            UnavailableEvent = e;                      // Kept for a listener that comes late.
        }

        if (!listeners.TryGetValue(e.Kind, out var list)) return;

        // Iterates a copy so a listener may call Off during dispatch, as OnceAsync's listeners do.
        foreach (var (listener, _) in list.ToList())
            Call(listener, e);
    }

    void Call(Action<SMapEvent> l, SMapEvent e) {
        try { l(e); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ListenerFailed?.Invoke(ex); }
    }
}
