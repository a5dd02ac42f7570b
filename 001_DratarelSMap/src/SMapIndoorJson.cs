/*
 * Converts indoor floor-plan settings between the .NET types and JSON. Write puts an indoor
 * reference into a layer's options, while Level and Anchor read level descriptions from JSON,
 * filling defaults for optional fields. Source, Style and Options each build one part of the
 * addIndoor command that Add assembles. Missing required data is rejected with an
 * ArgumentException.
 */
using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

internal static class SMapIndoorJson {
    internal static void Write(JsonObject options, SMapIndoorRef? r) {
        // A null reference leaves the options unchanged.
        if (r == null) return;
        if (string.IsNullOrEmpty(r.Id) || r.Level == null)
            throw new ArgumentException("sMap: the layer option Indoor needs an id and a level");

        options["indoor"] = new JsonObject { ["id"] = r.Id, ["level"] = r.Level };
    }
    /// <summary>
    /// Returns the number, or the fallback d when the node is missing, not a value, or not readable
    /// as a double.
    /// </summary>
    private static double D(JsonNode? v, double d) => v is JsonValue value && value.TryGetValue(out double x) ? x : d;

    internal static SMapIndoorAnchor Anchor(JsonNode? n) {
        // Anything but an object, including null, gives the local anchor.
        if (n is not JsonObject a) return SMapIndoorAnchor.Local;

        // Missing or non-numeric fields give 0, and scale gives 1: {"lat": 50} becomes (50, 0, 0,
        // 1).
        return new SMapIndoorAnchor(D(a["lat"], 0), D(a["lon"], 0), D(a["rotation_deg"], 0),
            a["scale"] is null ? 1 : D(a["scale"], 1));
    }

    internal static SMapIndoorLevel Level(JsonObject o) {
        if (o == null) throw new ArgumentException("sMap: an indoor level is an object");
        // ToString accepts any JSON value here, so a numeric id is taken as its text.
        var id = o["id"]?.ToString();
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("sMap: an indoor level needs an id");

        // The ordinal must be a JSON number; a string such as "2" is rejected.
        if (o["ordinal"] is not JsonValue ov || !ov.TryGetValue(out double ordinal))
            throw new ArgumentException($"sMap: indoor level {id} needs an ordinal");

        // Building is optional and kind defaults to "indoor" when either is missing or not a
        // string.
        var building = o["building"] is JsonValue b && b.TryGetValue(out string bs) ? bs : null;
        var kind = o["kind"] is JsonValue k && k.TryGetValue(out string ks) ? ks : "indoor";

        return new SMapIndoorLevel(id, ordinal, kind, building, Anchor(o["anchor"]));
    }

    internal static JsonObject Source(SMapIndoorSource s) {
        // The first source set wins, in the order GeoJson, Url, Site; the others are ignored.
        if (s.GeoJson is not null) return new JsonObject { ["geojson"] = s.GeoJson.DeepClone() };
        if (s.Url is not null) {
            // AbsoluteUri throws InvalidOperationException for a relative Uri.
            var obj = new JsonObject { ["url"] = s.Url.AbsoluteUri };
            if (s.Headers is not null) {
                var h = new JsonObject();
                foreach (var (key, value) in s.Headers)
                    h[key] = value;
                obj["headers"] = h;
            }
            return obj;
        }
        if (!string.IsNullOrEmpty(s.Site)) return new JsonObject { ["site"] = s.Site };
        throw new ArgumentException("sMap: an indoor source needs GeoJson, Url or Site");
    }

    private static JsonObject Look(SMapIndoorLook l) {
        var o = new JsonObject();
        // Only the parts that are set are written, so unset ones are absent from the JSON.
        if (l.Fill is not null) o["fill"] = l.Fill;
        if (l.Outline is not null) o["outline"] = l.Outline;
        return o;
    }

    internal static JsonObject Style(SMapIndoorStyle st) {
        var o = new JsonObject();
        if (st.Level is not null) o["level"] = Look(st.Level);
        if (st.Obstacle is not null) o["obstacle"] = Look(st.Obstacle);
        if (st.Types is not null) {
            var t = new JsonObject();
            foreach (var (kind, look) in st.Types) t[kind] = Look(look);
            o["types"] = t;
        }
        return o;
    }

    internal static JsonObject Options(SMapIndoorOptions o, string? level) {
        var obj = new JsonObject();
        // An explicit level argument takes precedence over the level in the options.
        var start = level ?? o.Level;
        if (start is not null) obj["level"] = start;
        // Hide sends false, Show sends true, and any other value sends a position object; every
        // value but TopLeft and BottomLeft gives bottom-right.
        obj["control"] = o.Control switch {
            SMapIndoorControl.Hide => false,
            SMapIndoorControl.Show => true,
            _ => new JsonObject {
                ["position"] = o.Control switch {
                    SMapIndoorControl.TopLeft => "top-left",
                    SMapIndoorControl.BottomLeft => "bottom-left",
                    _ => "bottom-right"
                }
            }
        };
        if (o.Style is not null) obj["style"] = Style(o.Style);
        if (o.MinZoom is not null) obj["minzoom"] = o.MinZoom.Value;
        // First sends true, Last sends false, and any other value sends "auto".
        obj["basemap"] = o.Basemap switch {
            SMapIndoorBasemap.First => JsonValue.Create(true),
            SMapIndoorBasemap.Last => JsonValue.Create(false),
            _ => "auto"
        };
        // Only a flag is sent; the handler itself is not serialized.
        if (o.OnClick is not null) obj["onClick"] = true;
        return obj;
    }

    internal static JsonObject Add(string id, SMapIndoorSource source, SMapIndoorOptions options, string? level)
        => new JsonObject {
            ["cmd"] = "addIndoor",
            ["id"] = id,
            ["source"] = Source(source),
            ["options"] = Options(options, level)
        };
}
