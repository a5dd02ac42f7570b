using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Per-layer feature-state tracking.</summary>
internal sealed class SMapFeatureStates
{
    private readonly Dictionary<string, Dictionary<string, JsonObject>> layers = new(StringComparer.Ordinal);

    internal void Set(string layer, string key, JsonObject state)
    {
        if (!layers.TryGetValue(layer, out var byFeature))
        {
            byFeature = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            layers[layer] = byFeature;
        }

        // States merge per name: a new call overwrites the names it carries and keeps the rest.
        if (!byFeature.TryGetValue(key, out var merged))
        {
            merged = [];
            byFeature[key] = merged;
        }

        // Values are deep-cloned, so later changes to the caller's object do not affect the stored
        // state, and a node can belong to only one parent.
        foreach (var (name, value) in state)
            merged[name] = value?.DeepClone();
    }

    /// <summary>Returns a copy of the recorded state, or an empty object when there is none.</summary>
    internal JsonObject Get(string layer, string key) =>
        layers.TryGetValue(layer, out var byFeature) && byFeature.TryGetValue(key, out var s)
            ? (JsonObject)s.DeepClone()
            : new JsonObject();

    /// <summary>Removes the specified name (or all names when null) from the feature, or from all features when <paramref name="key"/> is null.</summary>
    internal void Remove(string layer, string? key, string? name)
    {
        if (!layers.TryGetValue(layer, out var byFeature))
            return;
        // The keys are copied to an array because features are removed from the dictionary inside
        // the loop.
        foreach (var k in key is null ? byFeature.Keys.ToArray() : [key])
        {
            if (!byFeature.TryGetValue(k, out var s))
                continue;
            if (name is not null)
                s.Remove(name);
            else
                s.Clear();
            // Empty features and layers are dropped, so Get and All never see an empty entry.
            if (s.Count == 0)
                byFeature.Remove(k);
        }

        if (byFeature.Count == 0)
            layers.Remove(layer);
    }

    internal void Forget(string layer) => layers.Remove(layer);

    /// <summary>
    /// Each state is cloned, so callers cannot change the stored objects.
    /// </summary>
    internal IEnumerable<(string Layer, string Key, JsonObject State)> All =>
        layers.SelectMany(l => l.Value.Select(k => (l.Key, k.Key, (JsonObject)k.Value.DeepClone())));
}
