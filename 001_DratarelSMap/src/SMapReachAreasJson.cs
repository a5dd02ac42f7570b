/*
 * Builds the JSON commands that add, replace and remove travel-time reach areas, and reads a click
 * message back into a SMapReachAreaClick. Options checks colours and maps the legend setting to
 * text, Data turns bands into minutes and polygons, and Add and Set take deep copies of their
 * arguments. The copies are needed because a JSON node can belong to only one parent, and they
 * keep later edits to the caller's nodes out of a built command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

internal static class SMapReachAreasJson {
   internal static JsonObject Options(SMapReachAreasOptions o, bool clicks) {
       ArgumentNullException.ThrowIfNull(o);

       var obj = new JsonObject();
       var colors = o.Colors;
       // A null or empty list writes no colors key.
       if (colors is { Count: > 0 }) {
           // A single null or empty entry rejects the whole list.
           if (colors.Any(string.IsNullOrEmpty))
               throw new ArgumentException("sMap: reach-area colors are CSS colour texts");

           obj["colors"] = new JsonArray(colors.Select(x => JsonValue.Create(x)).ToArray());
       }
       if (o.FillOpacity is { } fillOpacity) obj["fillOpacity"] = fillOpacity;
       if (o.OutlineWidth is { } outlineWidth) obj["outlineWidth"] = outlineWidth;
       // Hide sends false, the named corners send their text, and any other value sends
       // "bottom-left".
       obj["legend"] = o.Legend switch {
           SMapReachAreasLegend.Hide => JsonValue.Create(false),
           SMapReachAreasLegend.TopLeft => JsonValue.Create("top-left"),
           SMapReachAreasLegend.TopRight => JsonValue.Create("top-right"),
           SMapReachAreasLegend.BottomRight => JsonValue.Create("bottom-right"),
           _ => JsonValue.Create("bottom-left"),
       };
       // Clicks are requested when the caller asks for them or when a handler is set.
       obj["onClick"] = clicks || o.OnClick is not null;

       return obj;
   }

   internal static JsonArray Data(IReadOnlyList<SMapReachBand> bands) {
       var arr = new JsonArray();
       foreach (var b in bands)
           arr.Add(new JsonObject { ["minutes"] = b.Minutes, ["polygons"] = b.Polygons.DeepClone() });
       return arr;
   }

   internal static JsonObject Add(string id, JsonArray data, JsonObject options) => new() {
       ["cmd"] = "addReachAreas",
       ["id"] = id,
       ["data"] = data.DeepClone(),
       ["options"] = options.DeepClone()
   };

   internal static JsonObject Set(string id, JsonArray data) => new() {
       ["cmd"] = "setReachAreas",
       ["id"] = id,
       ["data"] = data.DeepClone()
   };

   internal static JsonObject Remove(string id) => new() {
       ["cmd"] = "removeReachAreas",
       ["id"] = id
   };

   internal static SMapReachAreaClick? Click(JsonObject m) {
       // Returns null unless the id is a string and minutes is a number.
       if (m["id"] is not JsonValue idv || !idv.TryGetValue(out string? id)) return null;

       if (m["minutes"] is not JsonValue mv || !mv.TryGetValue(out double minutes)) return null;

       var lngLat = m["lngLat"] as JsonArray;

               // A missing array, a short array or a non-numeric element gives 0 for that
               // position.
               double N(int i) => lngLat is not null && lngLat.Count > i
                   && lngLat[i] is JsonValue v && v.TryGetValue(out double x) ? x : 0;

       // Element 1 is passed first and element 0 second, so [13.4, 52.5] becomes (52.5, 13.4).
       return new SMapReachAreaClick(id, minutes, new SMapLatLng(N(1), N(0)));
   }
}
