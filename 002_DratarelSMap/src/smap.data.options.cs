using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap {
    public sealed record SMapDataOptions
    {
        public SMapReadOptions Read { get; init; } = new();
        public SMapSlot? Slot { get; init; } = null;
        public double? ZIndex { get; init; } = null;
        public JsonObject? Layer { get; init; } = null;

        public JsonObject ToJson()
        {
            // Cloned so Layer is never mutated; keys set below override same-named Layer keys.
            JsonObject result = this.Layer is not null ? (JsonObject)this.Layer.DeepClone() : new();

            foreach ((string key, JsonNode? value) in this.Read.ToJson())
            {
                // A JsonNode that already has a parent can't be added to another object, hence the
                // clone.
                result[key] = value?.DeepClone();
            }

            if (this.Slot is SMapSlot slotNotNull)
            {
                result["slot"] = SMapSlots.Name(slotNotNull);
            }

            if (this.ZIndex is double zIndexNotNull)
            {
                result["zIndex"] = zIndexNotNull;
            }

            return result;
        }
    }
}
