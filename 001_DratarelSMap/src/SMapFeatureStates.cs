/*
 * Stores per-feature state objects, keyed by layer and then by feature key with ordinal
 * comparison. Set merges names into the stored object, Remove deletes one name or clears one or
 * every feature, and empty features and layers are pruned. Get and All return deep copies, so
 * changing a returned object leaves the stored state as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Dratarel.SMap;

namespace Dratarel.SMap;

internal sealed class SMapFeatureStates {
    readonly Dictionary<string, Dictionary<string, JsonObject>> layers = new(StringComparer.Ordinal);

    internal void Set(string layer, string key, JsonObject state) {
        if (!layers.TryGetValue(layer, out var features))
            layers[layer] = features = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        if (!features.TryGetValue(key, out var current))
            features[key] = current = new JsonObject();

        // Merges name by name: names absent from state keep their values, and a null value is
        // stored as a JSON null rather than removing the name.
        foreach (var (name, value) in state)
            current[name] = value?.DeepClone();
    }

    internal JsonObject Get(string layer, string key) {
        // An unknown layer or key gives a new empty object, not null.
        if (!layers.TryGetValue(layer, out var features) || !features.TryGetValue(key, out var state))
            return new JsonObject();

        return (JsonObject)state.DeepClone();
    }

    internal void Remove(string layer, string? key, string? name) {
        if (!layers.TryGetValue(layer, out var features)) return;

        // A null key means every feature in the layer; the keys are copied first because the loop
        // removes entries from the dictionary.
        foreach (var f in key is not null ? new[] { key } : features.Keys.ToArray()) {
            if (!features.TryGetValue(f, out var state)) continue;

            if (name is not null) state.Remove(name);
            else state.Clear();

            if (state.Count == 0) features.Remove(f);
        }

        if (features.Count == 0) layers.Remove(layer);
    }

    internal void Forget(string layer) => layers.Remove(layer);

    internal IEnumerable<(string Layer, string Id, JsonObject State)> All
        => layers.SelectMany(l => l.Value.Select(
            kv => (l.Key, kv.Key, (JsonObject)kv.Value.DeepClone())));
}
