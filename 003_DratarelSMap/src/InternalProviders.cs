using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Keeps the app-side listeners per event kind with their prevent flags, and dispatches
/// map events to them. The unavailable event is cached for listeners that attach late.
/// </summary>
internal sealed class SMapEventRegistry
{
    // Each registration keeps its own Prevent flag.
    // Fire is synchronous with strict call order.
    private readonly Dictionary<SMapEventType, List<(Action<SMapEvent> Listener, bool Prevent)>> listeners = new();

    /// <summary>
    /// The map's unavailable event, cached as it passes through: a late listener is
    /// replayed it.
    /// </summary>
    internal SMapEvent? UnavailableEvent { get; private set; }

    internal event Action<Exception>? ListenerFailed;

    /// <summary>
    /// Attaches: true when the kind got its first listener or its prevent state changed.
    /// A late attach to the unavailable kind gets the cached event first.
    /// </summary>
    internal bool On(SMapEventType type, Action<SMapEvent> listener, bool prevent)
    {
        ArgumentNullException.ThrowIfNull(listener);
        // Read before the add so the return can compare the kind's prevent state before and after.
        bool wasPreventing = Prevents(type);
        if (!listeners.TryGetValue(type, out var list))
        {
            list = new List<(Action<SMapEvent>, bool)>();
            listeners[type] = list;
        }
        bool first = list.Count == 0;
        list.Add((listener, prevent));
        if (type == SMapEventType.MapUnavailable && UnavailableEvent is { } cached)
        {
            // Replayed after the add, so a listener that detaches itself inside the call still
            // finds its entry and is removed.
            Call(listener, cached);
        }
        // The unavailable kind never reports a change, so it never asks for a map-side
        // subscription; any other kind reports when it gains its first listener or when adding
        // this one turns its prevent state on.
        return type != SMapEventType.MapUnavailable && (first || Prevents(type) != wasPreventing);
    }

    /// <summary>Detaches: true when the kind lost its last listener or its prevent state changed.</summary>
    internal bool Off(SMapEventType type, Action<SMapEvent> listener)
    {
        if (!listeners.TryGetValue(type, out var list))
        {
            return false;
        }
        bool wasPreventing = Prevents(type);
        int i = list.FindIndex(x => x.Listener == listener);
        if (i < 0)
        {
            return false;
        }
        list.RemoveAt(i);
        // Only the first matching entry is removed, so a listener attached twice stays attached
        // once. Removing a non-preventing entry while another prevents leaves the state unchanged.
        return type != SMapEventType.MapUnavailable && (list.Count == 0 || Prevents(type) != wasPreventing);
    }

    /// <summary>
    /// Resolves with the next dispatch of this event then detaches its own listener;
    /// <paramref name="listen"/> tells what attaching it returned.
    /// </summary>
    internal Task<SMapEvent> OnceAsync(SMapEventType type, out bool listen)
    {
        // Continuations run asynchronously, so awaiting code never resumes inside Fire while the
        // batch is still iterating.
        var tcs = new TaskCompletionSource<SMapEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<SMapEvent>? once = null;
        // The listener removes itself before completing the task, so a second dispatch in the same
        // batch finds it gone from the list but still runs it from the snapshot; TrySetResult
        // ignores that second call.
        once = e =>
        {
            Off(type, once!);
            tcs.TrySetResult(e);
        };
        listen = On(type, once, false);
        return tcs.Task;
    }

    internal bool Has(SMapEventType type) => listeners.TryGetValue(type, out var list) && list.Count > 0;

    internal bool Prevents(SMapEventType type) => listeners.TryGetValue(type, out var list) && list.Any(x => x.Prevent);

    /// <summary>
    /// Kinds whose list emptied keep their dictionary entry, hence the count check.
    /// </summary>
    internal IEnumerable<SMapEventType> Listened => listeners.Where(kv => kv.Value.Count > 0 && kv.Key != SMapEventType.MapUnavailable).Select(kv => kv.Key);

    /// <summary>
    /// Dispatches the event: the app-side listeners of its kind are called synchronously
    /// in call order. The unavailable event is cached first for late listeners and
    /// dispatched only once.
    /// </summary>
    internal void Fire(SMapEvent e)
    {
        if (e.Kind == SMapEventType.MapUnavailable)
        {
            // Only the first unavailable event is cached and dispatched; later ones are dropped,
            // so the replayed event always matches what earlier listeners saw.
            if (UnavailableEvent is not null)
            {
                return;
            }
            UnavailableEvent = e;
        }

        if (!listeners.TryGetValue(e.Kind, out var list))
        {
            return;
        }

        // The synchronous batch iterates a snapshot (a mid-batch change affects only after).
        foreach (var (listener, _) in list.ToList())
        {
            Call(listener, e);
        }
    }

    // A throwing listener must not take the event loop down with it:
    // its exception goes to the observer. OutOfMemoryException is not caught.
    private void Call(Action<SMapEvent> l, SMapEvent e)
    {
        try
        {
            l(e);
        }
        catch (Exception x) when (x is not OutOfMemoryException)
        {
            ListenerFailed?.Invoke(x);
        }
    }
}

/// <summary>
/// Feature-state register: each layer and key keeps its own JSON object of values,
/// merged on every set and handed out as copies.
/// </summary>
internal sealed class SMapFeatureStates
{
    private readonly Dictionary<string, Dictionary<string, JsonObject>> layers =
        new(StringComparer.Ordinal);

    internal void Set(string layer, string key, JsonObject state)
    {
        if (!layers.TryGetValue(layer, out var byKey))
        {
            byKey = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            layers[layer] = byKey;
        }

        if (!byKey.TryGetValue(key, out var existing))
        {
            existing = new JsonObject();
            byKey[key] = existing;
        }

        foreach (var (k, v) in state)
        {
            // Each value is cloned because a JsonNode can have only one parent; without it, adding
            // the caller's node would fail or tie the stored state to the caller's object. A null
            // value is stored as a JSON null rather than removing the key.
            existing[k] = v?.DeepClone();
        }
    }

    internal JsonObject Get(string layer, string key)
    {
        // A copy is returned so callers cannot change the stored state; an unknown layer or key
        // gives an empty object, never null.
        return layers.TryGetValue(layer, out var byKey) && byKey.TryGetValue(key, out var s)
            ? (JsonObject)s.DeepClone()
            : new JsonObject();
    }

    internal void Remove(string layer, string? key, string? name)
    {
        if (!layers.TryGetValue(layer, out var byKey))
        {
            return;
        }

        // A null key means every key of the layer; the keys are copied to an array because entries
        // are removed while looping.
        foreach (string k in key is not null ? new[] { key } : byKey.Keys.ToArray())
        {
            if (!byKey.TryGetValue(k, out var state))
            {
                continue;
            }

            if (name is not null)
            {
                state.Remove(name);
            }
            else
            {
                state.Clear();
            }

            // Emptied keys and layers are dropped, so the register never holds an empty state.
            if (state.Count == 0)
            {
                byKey.Remove(k);
            }
        }

        if (byKey.Count == 0)
        {
            layers.Remove(layer);
        }
    }

    internal void Forget(string layer) => layers.Remove(layer);

    internal IEnumerable<(string Layer, string Key, JsonObject State)> All =>
        layers.SelectMany(l => l.Value.Select(k => (l.Key, k.Key, (JsonObject)k.Value.DeepClone())));
}

/// <summary>
/// The SDK's own denial texts for when the map cannot be shown, localized by language tag.
/// </summary>
internal static class SMapSdkTexts
{
    private static readonly Dictionary<string, (string Forbidden, string Unsupported)> Table =
        new(StringComparer.Ordinal)
        {
            ["en"] = ("The map cannot be shown in this app.", "This device cannot show the map."),
            ["zh-Hans"] = ("此应用无法显示地图。", "此设备无法显示地图。"),
            ["zh-Hant"] = ("此應用程式無法顯示地圖。", "此裝置無法顯示地圖。"),
            ["de"] = ("Die Karte kann in dieser App nicht angezeigt werden.", "Dieses Gerät kann die Karte nicht anzeigen."),
            ["es"] = ("El mapa no se puede mostrar en esta aplicación.", "Este dispositivo no puede mostrar el mapa."),
            ["fr"] = ("La carte ne peut pas être affichée dans cette application.", "Cet appareil ne peut pas afficher la carte."),
            ["it"] = ("La mappa non può essere visualizzata in questa app.", "Questo dispositivo non può visualizzare la mappa."),
            ["nl"] = ("De kaart kan in deze app niet worden weergegeven.", "Dit apparaat kan de kaart niet weergeven."),
            ["pt"] = ("O mapa não pode ser apresentado nesta aplicação.", "Este dispositivo não consegue apresentar o mapa."),
            ["sr"] = ("Mapa ne može da se prikaže u ovoj aplikaciji.", "Ovaj uređaj ne može da prikaže mapu."),
            ["hu"] = ("A térkép ebben az alkalmazásban nem jeleníthető meg.", "Ez az eszköz nem tudja megjeleníteni a térképet."),
            ["pl"] = ("Nie można wyświetlić mapy w tej aplikacji.", "To urządzenie nie może wyświetlić mapy."),
            ["sk"] = ("Mapu nie je možné zobraziť v tejto aplikácii.", "Toto zariadenie nedokáže zobraziť mapu."),
            ["cs"] = ("Mapu nelze v této aplikaci zobrazit.", "Toto zařízení nedokáže zobrazit mapu."),
        };

    /// <summary>The supported key the tag falls back to, or "en" when none match.</summary>
    internal static string Language(string? tag)
    {
        // An underscore separates subtags as a hyphen does, so "zh_TW" is read as "zh-tw".
        string lower = (tag ?? "en").ToLowerInvariant().Replace('_', '-');
        // Traditional-script tags and the regions that use that script are matched before the
        // plain zh prefix, which would otherwise map them to zh-Hans. For example, "zh-TW" gives
        // zh-Hant and "zh-CN" gives zh-Hans.
        if (lower.StartsWith("zh-hant", StringComparison.Ordinal) || lower.StartsWith("zh-tw", StringComparison.Ordinal) ||
            lower.StartsWith("zh-hk", StringComparison.Ordinal) || lower.StartsWith("zh-mo", StringComparison.Ordinal))
        {
            return "zh-Hant";
        }

        if (lower.StartsWith("zh", StringComparison.Ordinal))
        {
            return "zh-Hans";
        }

        // Only the primary subtag is matched, with '-' or '_' as separator; for example, "pt-BR"
        // and "de_AT" give "pt" and "de", while an empty or unknown tag gives "en".
        string primary = lower.Split('-', '_')[0];
        return Table.ContainsKey(primary) ? primary : "en";
    }

    /// <summary>The {forbidden, unsupported} denial-message map for the tag.</summary>
    internal static JsonObject For(string tag)
    {
        // Language always returns a key present in Table, so this lookup cannot throw.
        var (forbidden, unsupported) = Table[Language(tag)];
        return new JsonObject { ["forbidden"] = forbidden, ["unsupported"] = unsupported };
    }
}
