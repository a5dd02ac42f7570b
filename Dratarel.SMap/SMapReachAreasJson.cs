/*
 * Builds the JSON messages for reach areas on the map: an options object, the band data array, and
 * the add, set and remove commands keyed by an area id. It also reads a click message back into a
 * click record, returning null when the message is unusable. Data and options are deep-cloned into
 * each command, so one built array can feed several commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

internal static class SMapReachAreasJson
{
  internal static JsonObject Options(SMapReachAreasOptions o, bool clicks)
  {
    ArgumentNullException.ThrowIfNull(o);
    var opts = new JsonObject();
    if (o.Colors is { Count: > 0 } c)
    {
      // A single null or empty colour rejects the whole list, and an empty list is left out of
      // options.
      if (c.Any(string.IsNullOrEmpty)) throw new ArgumentException("sMap: reach-area colors are CSS colour texts");
      opts["colors"] = new JsonArray(c.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
    }
    // Unset fill opacity and outline width are left out, not sent as null.
    if (o.FillOpacity is double f) opts["fillOpacity"] = f;
    if (o.OutlineWidth is double w) opts["outlineWidth"] = w;
    // Any legend value other than the three listed or None becomes "bottom-left".
    opts["legend"] = o.Legend switch
    {
      SMapReachAreasLegend.None => JsonValue.Create(false),
      SMapReachAreasLegend.TopLeft => JsonValue.Create("top-left"),
      SMapReachAreasLegend.TopRight => JsonValue.Create("top-right"),
      SMapReachAreasLegend.BottomRight => JsonValue.Create("bottom-right"),
      _ => JsonValue.Create("bottom-left"),
    };
    // Passing clicks as true requests click messages even without an OnClick handler.
    opts["onClick"] = clicks || o.OnClick is not null;       // a handler is the subscription
    return opts;
  }

  internal static JsonArray Data(IReadOnlyList<SMapReachBand> bands)
  {
    var arr = new JsonArray();
    // Polygons are cloned because they stay attached to the band.
    foreach (var b in bands) arr.Add(new JsonObject { ["minutes"] = b.Minutes, ["polygons"] = b.Polygons.DeepClone() });
    return arr;
  }

  internal static JsonObject Add(string id, JsonArray data, JsonObject options) => new() { ["cmd"] = "addReachAreas", ["id"] = id, ["data"] = data.DeepClone(), ["options"] = options.DeepClone() };
  internal static JsonObject Set(string id, JsonArray data) => new() { ["cmd"] = "setReachAreas", ["id"] = id, ["data"] = data.DeepClone() };
  internal static JsonObject Remove(string id) => new() { ["cmd"] = "removeReachAreas", ["id"] = id };

  internal static SMapReachAreaClick? Click(JsonObject m)
  {
    // A message without a text id or numeric minutes yields null instead of raising.
    if (m["id"] is not JsonValue iv || !iv.TryGetValue<string>(out var id)) return null;
    if (m["minutes"] is not JsonValue mv || !mv.TryGetValue<double>(out var minutes)) return null;
    var at = m["lngLat"] as JsonArray;
    // A missing or non-numeric lngLat entry becomes 0, and the entries are passed index 1 first,
    // so [13.4, 52.5] becomes 52.5, 13.4.
    double at_(int i) => at != null && at.Count > i && at[i] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
    return new(id, minutes, new(at_(1), at_(0)));
  }
}
