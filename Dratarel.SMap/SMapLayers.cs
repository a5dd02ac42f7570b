/*
 * Reads a saved layer description (JSON text or an already parsed node) into records and writes
 * the records back out as JSON. Parse checks the document from top to bottom and stops at the
 * first problem by throwing an SMapException of kind InvalidLayers. Every JSON subtree it keeps is
 * deep-cloned, so the records share no nodes with the input. ToJson builds a fresh tree in the
 * same shape and writes only the fields that are set. SMapCanonicalJson turns any node into a
 * single string with ordinally sorted keys, ECMAScript-style numbers and minimal escapes, so equal
 * trees give identical text.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Every layer the map carries, in one object you can save and put back later. It is
/// plain records: nothing is turned into a live layer until a map draws it, and
/// until then the whole thing is plain data you can modify and diff.
/// </summary>
public sealed record SMapLayerDescription
{
    /// <summary>
    /// Parse refuses any document whose "type" is not exactly this string, and ToJson always writes
    /// it.
    /// </summary>
    public const string TypeName = "smap.layers";

    /// <summary>
    /// Parse accepts any version whose floor is at most this value, so 1.9 opens while 2 or 2.0 is
    /// refused. ToJson writes this value no matter which version was read.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>The basemap the layers stand on, or none for the map's own.</summary>
    public SMapLayerBasemap? Basemap { get; init; }

    /// <summary>The layers' shared sources, each a GeoJSON source object.</summary>
    public IReadOnlyList<KeyValuePair<string, JsonObject>> Sources { get; init; } =
        Array.Empty<KeyValuePair<string, JsonObject>>();

    /// <summary>
    /// Kept in the order of the source array, both when parsing and when writing.
    /// </summary>
    public IReadOnlyList<SMapLayerEntry> Layers { get; init; } =
        Array.Empty<SMapLayerEntry>();

    /// <summary>
    /// A JSON syntax error becomes a refusal, and the original exception is kept as the inner
    /// exception.
    /// </summary>
    public static SMapLayerDescription Parse(string json)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException e) { throw Refused("not JSON: " + e.Message, e); }
        // The text "null" parses to a null node, which the other overload then refuses as not an
        // object.
        return Parse(node!);
    }

    public static SMapLayerDescription Parse(JsonNode node)
    {
        if (node is not JsonObject o) throw Refused("a layer description is a JSON object");
        if (Text(o["type"]) != TypeName) throw Refused("type must be \"smap.layers\"");
        // Num yields null for a non-number, so a version written as the string "1" is refused as
        // missing.
        var version = Num(o["version"]);
        if (version == null) throw Refused("version is missing");
        // A minor version above ours still opens; a newer major version is refused.
        if (Math.Floor(version.Value) > CurrentVersion)
            throw Refused(
                $"version {version.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} is newer than this SDK reads ({CurrentVersion})");

        SMapLayerBasemap? basemap = null;
        // A basemap that is not an object is ignored rather than refused. A style or language that
        // is not a string reads as null, and overrides are kept only when they are an object.
        if (o["basemap"] is JsonObject b)
        {
            var ov = b["overrides"] as JsonObject;
            basemap = new SMapLayerBasemap
            {
                Style = Text(b["style"]),
                Language = Text(b["language"]),
                Overrides = ov == null ? null : (JsonObject)ov.DeepClone()
            };
        }

        var sources = new List<KeyValuePair<string, JsonObject>>();
        // Sources are optional. Each entry must be an object with a string type, and a JSON null
        // entry also fails this check. Entries keep the object's property order.
        if (o["sources"] is JsonObject srcs)
            foreach (var (name, n) in srcs)
            {
                if (n is not JsonObject def || Text(def["type"]) == null)
                    throw Refused($"source {name} needs a type");
                sources.Add(new KeyValuePair<string, JsonObject>(name, (JsonObject)def.DeepClone()));
            }

        // The layers array is required but may be empty, and [] gives zero layers.
        if (o["layers"] is not JsonArray larr) throw Refused("layers is missing");
        var layers = new List<SMapLayerEntry>();
        foreach (var n in larr)
        {
            if (n is not JsonObject lo) throw Refused("every layer is an object");
            var id = Text(lo["id"]);
            // An empty id is refused just like a missing one. Ids are not compared across layers,
            // so repeated ids pass through unchanged.
            if (string.IsNullOrEmpty(id)) throw Refused("a layer needs an id");
            var kindText = Text(lo["kind"]);
            // Matching is exact and case-sensitive. A missing kind gives null, which is reported
            // with empty quotes.
            SMapLayerKind kind = kindText switch
            {
                "points" => SMapLayerKind.Points,
                "lines" => SMapLayerKind.Lines,
                "polygons" => SMapLayerKind.Polygons,
                "style" => SMapLayerKind.Style,
                _ => throw Refused($"layer {id} has an unknown kind \"{kindText}\"")
            };
            var slotText = Text(lo["slot"]);
            // When SMapSlots.Parse yields no value for a slot that is present, the layer is
            // refused. An absent slot stays null.
            var slot = slotText == null ? (SMapSlot?)null
                : SMapSlots.Parse(slotText) is { } s ? s
                : throw Refused($"layer {id} has an unknown slot \"{slotText}\"");
            var before = Text(lo["before"]);
            // Slot and before cannot both be given on one layer, but either one alone or neither
            // is accepted.
            if (slot != null && before != null)
                throw Refused($"layer {id} gives both a slot and before");

            JsonObject? data = null, options = null, raw = null;
            // A style layer keeps only its inner layer object. Any data or options on it are
            // dropped, and any inner layer on the other kinds is dropped as well.
            if (kind == SMapLayerKind.Style)
            {
                if (lo["layer"] is not JsonObject inner || Text(inner["id"]) == null ||
                    Text(inner["type"]) == null)
                    throw Refused($"style layer {id} needs a layer with an id and a type");
                raw = (JsonObject)inner.DeepClone();
            }
            else
            {
                // Only the outer shape is checked here, and the individual features are not
                // inspected.
                if (lo["data"] is not JsonObject d || Text(d["type"]) != "FeatureCollection" ||
                    d["features"] is not JsonArray)
                    throw Refused($"layer {id} needs a FeatureCollection as data");
                data = (JsonObject)d.DeepClone();
                // Options that are not an object are ignored.
                if (lo["options"] is JsonObject op) options = (JsonObject)op.DeepClone();
            }
            // Visible is set only from a real JSON boolean, so the string "true" reads as null.
            layers.Add(new SMapLayerEntry
            {
                Id = id, Kind = kind, Slot = slot, Before = before,
                ZIndex = Num(lo["zIndex"]),
                Visible = lo["visible"] is JsonValue v && v.TryGetValue(out bool vb) ? vb : null,
                Group = Text(lo["group"]),
                Data = data, Options = options, Layer = raw
            });
        }
        return new SMapLayerDescription { Basemap = basemap, Sources = sources, Layers = layers };
    }

    /// <summary>
    /// Key order is type, version, basemap, sources, layers. Every kept subtree is cloned because a
    /// JsonNode can have only one parent, and attaching the stored node would throw.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["type"] = TypeName,
            ["version"] = CurrentVersion
        };
        // A basemap whose fields are all null still writes "basemap":{}, which Parse reads back as
        // a basemap with null fields.
        if (Basemap is { } b)
        {
            var bo = new JsonObject();
            if (b.Style != null) bo["style"] = b.Style;
            if (b.Language != null) bo["language"] = b.Language;
            if (b.Overrides != null) bo["overrides"] = b.Overrides.DeepClone();
            o["basemap"] = bo;
        }
        // Empty sources are left out entirely, and Parse reads a missing sources entry as empty.
        if (Sources.Count > 0)
        {
            var so = new JsonObject();
            foreach (var (name, def) in Sources) so[name] = def.DeepClone();
            o["sources"] = so;
        }
        var larr = new JsonArray();
        foreach (var e in Layers)
        {
            // KindName throws for an enum value outside the four known kinds.
            var lo = new JsonObject { ["id"] = e.Id, ["kind"] = KindName(e.Kind) };
            if (e.Slot is { } slot) lo["slot"] = SMapSlots.Name(slot);
            if (e.Before != null) lo["before"] = e.Before;
            if (e.ZIndex is var z and not null) lo["zIndex"] = z;
            if (e.Visible is var vis and not null) lo["visible"] = vis;
            if (e.Group != null) lo["group"] = e.Group;
            if (e.Data != null) lo["data"] = e.Data.DeepClone();
            if (e.Options != null) lo["options"] = e.Options.DeepClone();
            if (e.Layer != null) lo["layer"] = e.Layer.DeepClone();
            larr.Add(lo);
        }
        o["layers"] = larr;
        return o;
    }

    /// <summary>
    /// The inverse of the kind switch in Parse, and it must stay in step with that switch for a
    /// round trip to work.
    /// </summary>
    public static string KindName(SMapLayerKind kind) => kind switch
    {
        SMapLayerKind.Points => "points",
        SMapLayerKind.Lines => "lines",
        SMapLayerKind.Polygons => "polygons",
        SMapLayerKind.Style => "style",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// This only builds the exception, so every caller must throw it.
    /// </summary>
    private static SMapException Refused(string reason, Exception? inner = null) =>
        new(SMapErrorKind.InvalidLayers, "layer description refused: " + reason, inner: inner);

    /// <summary>
    /// Returns null for any value that is not a string, such as a number, a boolean, an object or
    /// an array.
    /// </summary>
    private static string? Text(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// Tries three paths in turn. For a JsonValue built from a CLR int, such as zIndex = 3, the
    /// double attempt fails and the value is not a JsonElement. The serialize fallback then gives
    /// the number 3.0.
    /// </summary>
    private static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue(out double d)) return d;
        // A value that wraps a JsonElement: take the number it holds.
        if (v.TryGetValue(out System.Text.Json.JsonElement e))
            return e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetDouble() : null;
        var el = System.Text.Json.JsonSerializer.SerializeToElement(v);
        return el.ValueKind == System.Text.Json.JsonValueKind.Number ? el.GetDouble() : null;
    }
}

/// <summary>
/// A JSON document canonically: object keys ordered by their UTF-16 code
/// units, numbers the ECMAScript way.
/// </summary>
public static class SMapCanonicalJson
{
    /// <summary>Canonical text of a node.</summary>
    public static string Serialize(JsonNode? node)
    {
        var sb = new System.Text.StringBuilder();
        Write(sb, node);
        return sb.ToString();
    }

    /// <summary>
    /// Recurses through the tree. Object keys are sorted, while arrays keep their element order.
    /// </summary>
    private static void Write(System.Text.StringBuilder sb, JsonNode? node)
    {
        switch (node)
        {
            // A JSON null stored inside an object or array is a null node, so it arrives in this
            // case.
            case null:
                sb.Append("null");
                break;
            case JsonObject o:
            {
                sb.Append('{');
                bool first = true;
                // An ordinal comparison follows UTF-16 code units, so "Z" (0x5A) sorts before "a"
                // (0x61).
                foreach (var (k, child) in o.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    // First from the object itself, not an index — the list
                    // is sorted, so "index is 0" no longer means "the first".
                    if (!first) sb.Append(',');
                    first = false;
                    String(sb, k);
                    sb.Append(':');
                    Write(sb, child);
                }
                sb.Append('}');
                break;
            }
            case JsonArray a:
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Write(sb, a[i]);
                }
                sb.Append(']');
                break;
            case JsonValue v:
                // The element the value already wraps, else one round trip.
                var el = v.TryGetValue(out System.Text.Json.JsonElement held)
                    ? held : System.Text.Json.JsonSerializer.SerializeToElement(v);
                // Every number passes through GetDouble and then Number. Because of this, 1.0 and
                // 1 both write "1", and a large integer is written as its nearest double.
                switch (el.ValueKind)
                {
                    case System.Text.Json.JsonValueKind.String:
                        String(sb, el.GetString()!);
                        break;
                    case System.Text.Json.JsonValueKind.True:
                        sb.Append("true");
                        break;
                    case System.Text.Json.JsonValueKind.False:
                        sb.Append("false");
                        break;
                    case System.Text.Json.JsonValueKind.Null:
                        sb.Append("null");
                        break;
                    case System.Text.Json.JsonValueKind.Number:
                        sb.Append(Number(el.GetDouble()));
                        break;
                    // Any other kind is copied out as its raw text.
                    default:
                        sb.Append(el.GetRawText());
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// A number as ECMAScript writes it: shortest round-trip digits, in exponent
    /// form from 1e21 up and below 1e-6, plain digits in between.
    /// </summary>
    public static string Number(double d)
    {
        // NaN and infinities write "null", which matches JSON.stringify.
        if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
        // This also catches -0, which ECMAScript writes as "0".
        if (d == 0) return "0";
        // Shortest round-trip digits first (R), then ECMAScript's layout.
        string r = d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // "R" switches to exponent form at 1e15 and above and at small magnitudes, for example
        // "1E+21" or "1E-07".
        int e = r.IndexOf('E');
        if (e < 0) return r;
        string mantissa = r.Substring(0, e);
        int exp = int.Parse(r.Substring(e + 1), System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture);
        // The value 1e21 gives "1e+21" and 1e-7 gives "1e-7". The value 1e15 ("1E+15") falls
        // between and is expanded through decimal to "1000000000000000", and 1e-6 ("1E-06") is
        // expanded to "0.000001".
        return exp >= 21 || exp <= -7
            ? mantissa + "e" + (exp >= 0 ? "+" : "-") +
              Math.Abs(exp).ToString(System.Globalization.CultureInfo.InvariantCulture)
            // Expand back out of exponent layout into plain digits.
            : decimal.Parse(r, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture)
              .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void String(System.Text.StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4",
                        System.Globalization.CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
