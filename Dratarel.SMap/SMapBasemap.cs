using System.Reflection;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// The basemap recipe (<c>docs/BASEMAP.md</c>): semantic classes over the style's own layers,
/// their six named fields, and the rule that applies them.
///
/// <para>Everything here works on a <b>copy</b> of the style; the hosted style is never changed.
/// A recipe referring to a layer the style does not have is ignored.</para>
/// </summary>
public static class SMapBasemap
{
    /// <summary>The six fields a class may set — and nothing more.</summary>
    public static readonly IReadOnlyList<string> Fields =
        ["visible", "color", "casing", "halo", "opacity", "width"];

    /// <summary>The class table the conformance suite checks against, as JSON.</summary>
    public static string ClassesJson => Json.Value;

    /// <summary>The names of the classes in the table.</summary>
    public static IReadOnlyList<string> Classes => Loaded.Value.Classes.Select(c => c.Name).ToList();

    /// <summary>The layers a class reads over; empty if the class is unknown.</summary>
    public static IReadOnlyList<string> LayersOf(string name)
    {
        // A parent name such as "a" gathers the layers of every "a.x" child as well as its own.
        return Loaded.Value.Classes
            .Where(c => c.Name == name || Parent(c.Name) == name)
            .SelectMany(c => c.Layers.Select(l => l.Layer))
            .ToList();
    }

    /// <summary>Whether <paramref name="name"/> is a known class, a parent or a child.</summary>
    public static bool IsClass(string name)
    {
        return Loaded.Value.Classes.Any(c => c.Name == name || Parent(c.Name) == name);
    }

    private static string? Parent(string name)
    {
        int i = name.IndexOf('.');
        // Only the text before the first dot counts, so "a.b.c" has parent "a", not "a.b".
        return i < 0 ? null : name[..i];
    }

    /// <summary>
    /// The problems with an override object, one per line. Empty when the overrides are well-formed.
    /// This is the same conformance <see cref="Apply"/> enforces — that rule cannot drift from this.
    /// </summary>
    public static IReadOnlyList<string> Check(JsonNode? overrides)
    {
        var problems = new List<string>();
        // A null recipe means no overrides and is not a problem.
        if (overrides is null)
        {
            return problems;
        }

        if (overrides is not JsonObject map)
        {
            problems.Add("basemap overrides must be an object");
            return problems;
        }

        // Problems are collected rather than stopping at the first, so one call reports every
        // fault.
        foreach (var (name, node) in map)
        {
            if (!IsClass(name))
            {
                problems.Add($"unknown basemap class \"{name}\"");
                continue;
            }

            if (node is not JsonObject values)
            {
                problems.Add($"basemap class \"{name}\" needs an object");
                continue;
            }

            foreach (var (field, value) in values)
            {
                if (!Fields.Contains(field))
                {
                    problems.Add($"unknown field \"{field}\" on basemap class \"{name}\"");
                    continue;
                }

                if (!Valid(field, value))
                {
                    problems.Add(field switch
                    {
                        "visible" => $"\"{name}.visible\" must be true or false",
                        "opacity" => $"\"{name}.opacity\" must be between 0 and 1",
                        "width"   => $"\"{name}.width\" must be between 0.25 and 4",
                        _         => $"\"{name}.{field}\" must be a colour",
                    });
                }
            }
        }

        return problems;
    }

    /// <summary>
    /// Check the overrides, throwing <see cref="SMapErrorKind.InvalidBasemap"/> when they are not a
    /// recipe, so a bad recipe is caught where it is made, not where it lands.
    /// </summary>
    public static void Validate(JsonNode? overrides)
    {
        IReadOnlyList<string> problems = Check(overrides);
        if (problems.Count > 0)
        {
            throw new SMapException(SMapErrorKind.InvalidBasemap, string.Join("; ", problems));
        }
    }

    private static bool Valid(string field, JsonNode? value)
    {
        switch (field)
        {
            case "visible":
                return value is JsonValue v && v.TryGetValue<bool>(out _);
            case "color" or "casing" or "halo":
                // An empty string is rejected; any other string passes, colour syntax is left to
                // the renderer.
                return value is JsonValue c && c.TryGetValue<string>(out var s) && s.Length > 0;
            case "opacity":
                return Number(value) is { } o && o >= 0 && o <= 1;
            case "width":
                // Both ends are inclusive: 0.25 and 4 are accepted.
                return Number(value) is { } w && w >= 0.25 && w <= 4;
            default:
                return false;
        }
    }

    private static double? Number(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }

        if (v.TryGetValue<double>(out var d))
        {
            return d;
        }

        // A value parsed from text holds a JsonElement rather than a double, so numbers read from
        // a JSON file land here; a string such as "1" still yields null.
        if (v.TryGetValue<System.Text.Json.JsonElement>(out var e))
        {
            return e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetDouble() : null;
        }

        // A value created from another .NET type — a decimal is not a double.
        System.Text.Json.JsonElement el = System.Text.Json.JsonSerializer.SerializeToElement(v);
        return el.ValueKind == System.Text.Json.JsonValueKind.Number ? el.GetDouble() : null;
    }

    /// <summary>
    /// A width multiplied through what it is — the constant, the expression's operand, each output of a
    /// stop chain.
    /// </summary>
    public static JsonNode? ScaleWidth(JsonNode? width, double factor)
    {
        if (width is null)
        {
            // A layer with no width set is scaled from 1, so an override of 1.5 writes 1.5.
            return JsonValue.Create(Round4(factor));
        }

        if (Number(width) is { } n)
        {
            return JsonValue.Create(Round4(n * factor));
        }

        if (width is JsonObject stops && stops["stops"] is JsonArray)
        {
            // Stops are scaled on a deep clone so the caller's node is never edited in place;
            // pairs that are not [stop, value] are left as they were.
            JsonObject copy = (JsonObject)stops.DeepClone();
            foreach (JsonNode? pair in (JsonArray)copy["stops"]!)
            {
                if (pair is JsonArray p && p.Count == 2)
                {
                    p[1] = ScaleWidth(p[1]?.DeepClone(), factor);
                }
            }

            return copy;
        }

        if (width is JsonArray expr && expr.Count > 0 && expr[0] is JsonValue head &&
            head.TryGetValue<string>(out var op))
        {
            // interpolate: [op, curve, input, stop, OUTPUT, ...]; step: [op, input, OUTPUT, stop, OUTPUT, ...]
            if (op == "interpolate" || op == "step")
            {
                // Output slots alternate with stop inputs: interpolate outputs sit at 4, 6, 8…,
                // step outputs at 2 (the default), 4, 6…; curve, input and stop values are copied
                // unscaled. Example: ["step", ["zoom"], 1, 10, 3] with factor 2 becomes ["step",
                // ["zoom"], 2, 10, 6].
                int from = op == "interpolate" ? 4 : 2;
                var scaled = new JsonArray();
                for (int i = 0; i < expr.Count; i++)
                {
                    scaled.Add(i >= from && (i - from) % 2 == 0 ? ScaleWidth(expr[i]?.DeepClone(), factor) : expr[i]?.DeepClone());
                }

                return scaled;
            }
        }

        // Any other expression is wrapped as ["*", factor, width] rather than rewritten, so its
        // meaning is kept and only its result is scaled.
        return Times(factor, width);
    }

    private static JsonArray Times(double factor, JsonNode width) => new("*", factor, width.DeepClone());

    /// <summary>
    /// Rounds half up to four decimals, so the written width stays short: 1.2 × 1.5 gives 1.8
    /// rather than a long binary tail.
    /// </summary>
    private static double Round4(double n) => Math.Floor(n * 10000 + 0.5) / 10000;

    /// <summary>
    /// The basemap recipe applied to a <b>copy</b> of the style (<c>docs/BASEMAP.md</c>): each class's
    /// fields written over the layers the class reads. The style handed in is never touched.
    /// </summary>
    public static JsonObject Apply(JsonObject style, JsonNode? overrides)
    {
        ArgumentNullException.ThrowIfNull(style);

        // A bad recipe is caught here, where it is made — whatever the style is.
        Validate(overrides);
        JsonObject result = (JsonObject)style.DeepClone();
        if (overrides is not JsonObject map)
        {
            return result;
        }

        SMapBasemap.Table table = Loaded.Value;
        var targets = new List<(IReadOnlyList<(string Layer, string Role)> Layers, Dictionary<string, JsonNode?> Fields)>();
        foreach ((string name, IReadOnlyList<(string Layer, string Role)> classLayers) in table.Classes)
        {
            var fields = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);

            // a parent's fields apply first; the class's own fields override them
            foreach (string? group in new[] { Parent(name), name })
            {
                if (group is null) continue;
                if (map[group] is not JsonObject values) continue;
                foreach ((string field, JsonNode? value) in values)
                {
                    // only valid fields are applied
                    if (Valid(field, value)) { fields[field] = value; }
                }
            }

            if (fields.Count > 0) { targets.Add((classLayers, fields)); }
        }

        if (targets.Count == 0) { return result; }
        // A style without a layers array gets back the untouched copy, not an error.
        if (result["layers"] is not JsonArray layers) { return result; }

        var byId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (JsonNode? item in layers)
        {
            if (item is not JsonObject layer) { continue; }
            // When two layers share an id, the later one wins; layers without a string id can
            // never be targeted.
            if (layer["id"] is JsonValue v && v.TryGetValue<string>(out var id)) { byId[id] = layer; }
        }

        foreach ((IReadOnlyList<(string Layer, string Role)> layerList, Dictionary<string, JsonNode?> fields) in targets)
        {
            foreach ((string layerId, string role) in layerList)
            {
                // Layers the style does not have, and roles without a paint entry, are skipped
                // silently, so one recipe can serve several styles.
                if (!byId.TryGetValue(layerId, out JsonObject? layer)) { continue; }
                if (!table.Paint.TryGetValue(role, out IReadOnlyDictionary<string, string>? prop)) { continue; }

                if (fields.TryGetValue("visible", out JsonNode? vis))
                {
                    if (vis is JsonValue v && v.TryGetValue<bool>(out var on))
                    {
                        // Layout is created when missing, so hiding a layer works even if it
                        // declared no layout.
                        JsonObject lay = (layer["layout"] as JsonObject) ?? new JsonObject();
                        layer["layout"] = lay;
                        lay["visibility"] = on ? "visible" : "none";
                    }
                }

                foreach (string field in new[] { "color", "casing", "halo", "opacity" })
                {
                    if (fields.TryGetValue(field, out JsonNode? value) && prop.TryGetValue(field, out string? p))
                    {
                        // Each layer gets its own clone; one node cannot sit in two parents in
                        // System.Text.Json.
                        PaintOf(layer)[p] = value?.DeepClone();
                    }
                }

                // Width is a multiplier of the layer's existing width, not an absolute width, and
                // a layer whose role maps no width property is left alone.
                if (fields.TryGetValue("width", out JsonNode? width) && Number(width) is { } w)
                {
                    if (prop.TryGetValue("width", out string? ww))
                    {
                        JsonObject pnt = PaintOf(layer);
                        pnt[ww] = ScaleWidth(pnt[ww], w);
                    }
                }
            }
        }

        return result;
    }

    private static JsonObject PaintOf(JsonObject layer)
    {
        if (layer["paint"] is JsonObject paint) { return paint; }
        paint = new JsonObject();
        layer["paint"] = paint;
        return paint;
    }

    private static readonly Lazy<Table> Loaded = new(() =>
    {
        // The table is parsed once on first use; a malformed resource throws from that first use
        // and every later one.
        JsonObject doc = JsonNode.Parse(Json.Value)!.AsObject();
        var classes = new List<(string, IReadOnlyList<(string, string)>)>();
        foreach ((string name, JsonNode? node) in doc["classes"]!.AsObject())
        {
            // Entries missing "layer" or "role" become empty strings, which match no layer or
            // paint role.
            var layers = node!.AsArray().Select(l => ((string)l!["layer"]! ?? "", (string)l["role"]! ?? "")).ToList();
            classes.Add((name, layers));
        }

        var paint = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        foreach ((string role, JsonNode? node) in doc["paint"]!.AsObject())
        {
            paint[role] = node!.AsObject().ToDictionary(k => k.Key, k => (string)k.Value! ?? "", StringComparer.Ordinal);
        }

        return new Table(classes, paint);
    });

    private sealed record Table(IReadOnlyList<(string Name, IReadOnlyList<(string Layer, string Role)> Layers)> Classes,
                                IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Paint);

    private static readonly Lazy<string> Json = new(() =>
    {
        using Stream stream = Assembly.GetExecutingAssembly()
                                      .GetManifestResourceStream("SMap.basemap-classes.json")
                              ?? throw new InvalidOperationException("sMap: basemap-classes.json is missing from the package");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
}
