/*
 * Builds the JSON objects sent to a page as "native" map commands: marker, heatmap and 3D model
 * layers, plus option objects for imagery, terrain, Google bases, a layers tool and drawing.
 * Values that differ per feature are computed on the server and written into each feature's
 * properties under the "__smap_" prefix. The matching options point at those properties, either as
 * {"property": "__smap_name"} or, for tooltips, as the "{__smap_tooltip}" template. Native wraps
 * an operation name, layer id, data and options into one command.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

internal static class SMapNativeCommands
{
    /// <summary>
    /// Own strips every key with this prefix, so computed functions see only the feature's own
    /// properties and never results from an earlier pass.
    /// </summary>
    internal const string Prefix = "__smap_";

    /// <summary>
    /// Works on a deep clone, so the caller's collection is never changed. Entries in "features"
    /// that are not objects are skipped, and a feature without a properties object gets an empty
    /// one. If there are no values or no features array, the clone is returned unchanged.
    /// </summary>
    internal static JsonObject Computed(JsonObject collection, IReadOnlyDictionary<string, Func<JsonObject, JsonNode?>> values)
    {
        var clone = (JsonObject)collection.DeepClone();
        if (values.Count == 0 ||
            clone["features"] is not JsonArray features)
        {
            return clone;
        }

        foreach (var node in features)
        {
            if (node is not JsonObject feature)
            {
                continue;
            }

            var properties = feature["properties"] as JsonObject;
            if (properties is null)
            {
                properties = [];
                // Assigning the new object back to the feature is what makes the prefixed keys
                // written below land in the output.
                feature["properties"] = properties;
            }

            // The scope is taken once per feature, before any value is written. No function sees
            // another function's result from the same pass. Example: properties {name:"A",
            // __smap_tooltip:"old"} give the scope {name:"A"}.
            var scope = (JsonObject)Own(properties)!;
            foreach (var (key, value) in values)
            {
                properties[Prefix + key] = value(scope);
            }
        }
        return clone;
    }

    /// <summary>
    /// Always returns a JsonObject, which the cast in Computed relies on. Each value is deep-cloned
    /// because a System.Text.Json node can belong to only one parent.
    /// </summary>
    internal static JsonNode? Own(JsonObject properties)
    {
        var own = new JsonObject();
        foreach (var (key, value) in properties)
        {
            if (!key.StartsWith(Prefix, StringComparison.Ordinal))
            {
                own[key] = value?.DeepClone();
            }
        }
        return own;
    }

    /// <summary>
    /// Replaces each {name} with the trimmed name's property text. A missing or null property
    /// inserts nothing, and escape HTML-escapes only the inserted values, never the template. A '{'
    /// with no later '}' copies the rest literally. Example: "a {b {c} d" with c="X" copies "a {b "
    /// up to the inner '{', then gives "a {b X d".
    /// </summary>
    internal static string Fill(string template, JsonObject properties, bool escape)
    {
        var builder = new StringBuilder();
        var index = 0;
        while (index < template.Length)
        {
            var start = template.IndexOf('{', index);
            if (start < 0)
            {
                builder.Append(template, index, template.Length - index);
                break;
            }
            var stop = template.IndexOf('}', start + 1);
            var nested = template.IndexOf('{', start + 1);
            if (stop < 0 || nested >= 0 && nested < stop)
            {
                builder.Append(template, index, (stop < 0 ? template.Length : nested) - index);
                index = stop < 0 ? template.Length : nested;
                continue;
            }

            builder.Append(template, index, start - index);
            var name = template.Substring(start + 1, stop - start - 1).Trim();
            if (Text(properties[name]) is string value)
            {
                builder.Append(escape ? Escape(value) : value);
            }
            index = stop + 1;
        }
        return builder.ToString();
    }

    /// <summary>
    /// The string case is tested first, so a numeric string stays as written. Numbers use the
    /// invariant culture, so 1.5 becomes "1.5" on every machine. Objects, arrays and other values
    /// fall through to their JSON text.
    /// </summary>
    private static string? Text(JsonNode? v) => v switch
    {
        null => null,
        JsonValue value when value.TryGetValue<string>(out var s) => s,
        JsonValue value when value.TryGetValue<bool>(out var b) => b ? "true" : "false",
        JsonValue value when value.TryGetValue<double>(out var d) => d.ToString(CultureInfo.InvariantCulture),
        _ => v.ToJsonString(),
    };

    /// <summary>
    /// The ampersand is replaced first. Otherwise the "&amp;" of entities made by the later
    /// replacements would become "&amp;amp;lt;" and similar.
    /// </summary>
    internal static string Escape(string s) => s.Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal)
        .Replace("'", "&#39;", StringComparison.Ordinal);

    /// <summary>
    /// A constant is read once against an empty collection and sent as a literal. Anything else
    /// becomes a reference to "__smap_" + name, which must be filled by a Reader registered under
    /// the same name.
    /// </summary>
    internal static JsonNode? Value<T>(SMapFeatureValue<T> v, string name, T fallback = default!) =>
        v.IsConstant ? JsonValue.Create(v.Read([], fallback)) : new JsonObject { ["property"] = Prefix + name };

    /// <summary>
    /// Returns null for a missing or constant value, so only per-feature values add a computed
    /// property. Paired with Value, this keeps the option and the data in step.
    /// </summary>
    internal static Func<JsonObject, JsonNode?>? Reader<T>(SMapFeatureValue<T>? v, T fallback) =>
        v is null || v.IsConstant ? null : properties => JsonValue.Create(v.Read(properties, fallback));

    /// <summary>
    /// The tooltip text itself comes from the "tooltip" entry that LayerValues registers. The
    /// direction enum name is lowercased, and an offset is sent only when either axis is non-zero.
    /// </summary>
    internal static void Tooltip(SMapTooltip t, JsonObject options)
    {
        options["tooltip"] = "{" + Prefix + "tooltip}";
        var tooltipOptions = new JsonObject { ["direction"] = t.Direction.ToString().ToLowerInvariant() };
        if (t.OffsetX != 0 || t.OffsetY != 0)
        {
            tooltipOptions["offset"] = new JsonArray { t.OffsetX, t.OffsetY };
        }
        options["tooltipOptions"] = tooltipOptions;
    }

    /// <summary>
    /// The tooltip is always computed per feature, while draggable is added only when it varies by
    /// feature (fallback false).
    /// </summary>
    internal static Dictionary<string, Func<JsonObject, JsonNode?>> LayerValues(SMapTooltip? tooltip, SMapDragOptions? drag = null)
    {
        var values = new Dictionary<string, Func<JsonObject, JsonNode?>>(StringComparer.Ordinal);
        if (tooltip is not null)
        {
            values["tooltip"] = properties => tooltip.Text(properties);
        }
        if (Reader(drag?.Draggable, false) is { } draggable)
        {
            values["draggable"] = draggable;
        }
        return values;
    }

    /// <summary>
    /// Returns the index of the first Point feature whose longitude and latitude both lie within
    /// 1e-9 of the given ones. Non-object and non-Point features are skipped, and null means no
    /// match or no features array.
    /// </summary>
    internal static int? IndexOf(JsonObject collection, double lng, double lat)
    {
        if (collection["features"] is not JsonArray features)
        {
            return null;
        }
        for (var i = 0; i < features.Count; i++)
        {
            if (Point(features[i] as JsonObject) is { } p && Math.Abs(p.Lng - lng) < 1e-9 && Math.Abs(p.Lat - lat) < 1e-9)
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>
    /// GeoJSON stores coordinates as longitude then latitude, so index 1 is passed first. Features
    /// that are not Points, or have fewer than two coordinates, give null.
    /// </summary>
    internal static SMapLatLng? Point(JsonObject? feature)
    {
        if (feature?["geometry"] is not JsonObject geometry ||
            (string?)geometry["type"] != "Point" ||
            geometry["coordinates"] is not JsonArray { Count: >= 2 } c)
        {
            return null;
        }
        return new((double)c[1]!, (double)c[0]!);
    }

    /// <summary>
    /// Tries the idProperty value first, then the feature's "id", then the position. Example: the
    /// third feature with neither id gets "#2", and a numeric id 7 becomes "7".
    /// </summary>
    internal static string Key(JsonObject feature, int index, string? idProperty)
    {
        if (idProperty is not null &&
            feature["properties"] is JsonObject properties &&
            Text(properties[idProperty]) is { } value)
        {
            return value;
        }
        return Text(feature["id"]) ?? "#" + index.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces the geometry of the feature at index with a Point on a clone. An index at or past
    /// the end returns the clone unchanged.
    /// </summary>
    internal static JsonObject Moved(JsonObject collection, int index, SMapLatLng to)
    {
        var clone = (JsonObject)collection.DeepClone();
        if (clone["features"] is JsonArray features && index < features.Count &&
            features[index] is JsonObject feature)
        {
            feature["geometry"] = new JsonObject
            {
                ["type"] = "Point",
                ["coordinates"] = new JsonArray { to.Lng, to.Lat },
            };
        }
        return clone;
    }

    /// <summary>
    /// The four corners get hyphenated names, and any other value becomes its lowercased enum name.
    /// </summary>
    internal static string Anchor(SMapAnchor a) => a switch
    {
        SMapAnchor.TopLeft => "top-left",
        SMapAnchor.TopRight => "top-right",
        SMapAnchor.BottomLeft => "bottom-left",
        SMapAnchor.BottomRight => "bottom-right",
        _ => a.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// TopRight and every unlisted value, including None, map to "top-right". The callers must
    /// handle None themselves.
    /// </summary>
    internal static string Corner(SMapToolPosition p) => p switch
    {
        SMapToolPosition.TopLeft => "top-left",
        SMapToolPosition.BottomLeft => "bottom-left",
        SMapToolPosition.BottomRight => "bottom-right",
        _ => "top-right",
    };

    /// <summary>
    /// The HTML is always computed per feature, while opacity, tooltip and draggable are added only
    /// as set. SMapPageJson.Markers receives the values before SMapPageJson.Data is called, so
    /// whatever it adds to them reaches the data.
    /// </summary>
    internal static JsonObject Markers(string id, JsonObject collection, SMapMarkerOptions o)
    {
        var values = LayerValues(o.Tooltip, o.Drag);
        values["html"] = properties => o.Html(properties);
        var options = new JsonObject
        {
            ["anchor"] = Anchor(o.Anchor),
            ["offset"] = new JsonArray { o.OffsetX, o.OffsetY },
            ["riseOnHover"] = o.RiseOnHover,
        };
        if (o.IdProperty is not null)
        {
            options["idProperty"] = o.IdProperty;
        }
        if (o.ClassName is not null)
        {
            options["className"] = o.ClassName;
        }
        if (o.MinZoom is { } minZoom) { options["minzoom"] = minZoom; }
        if (o.MaxZoom is { } maxZoom) { options["maxzoom"] = maxZoom; }
        if (o.Opacity is not null)
        {
            // The option is either a literal opacity or a property reference, with a reader
            // registered only in the second case.
            options["opacity"] = Value(o.Opacity, "opacity", 1.0);
            if (Reader(o.Opacity, 1.0) is { } opacity)
            {
                values["opacity"] = opacity;
            }
        }
        if (o.Tooltip is not null)
        {
            Tooltip(o.Tooltip, options);
        }
        if (o.Drag.Draggable is not null)
        {
            options["draggable"] = Value(o.Drag.Draggable, "draggable", false);
        }
        // Only a flag is sent. The tap handler itself is never serialized.
        if (o.OnTap is not null)
        {
            options["tap"] = true;
        }
        SMapPageJson.Markers(o, options, values);
        return Native(
            "addCustomMarkers",
            id,
            SMapPageJson.Data(collection, values, o.IdProperty, SMapPageJson.Keys(o)),
            options);
    }

    /// <summary>
    /// No computed values are used here. A property weight is read directly from the feature's own,
    /// unprefixed property, with a default of 1. The collection is cloned because Native attaches
    /// the data node as it is.
    /// </summary>
    internal static JsonObject Heatmap(string id, JsonObject collection, SMapHeatmapOptions o)
    {
        var options = new JsonObject
        {
            ["radius"] = o.Radius,
            ["intensity"] = o.Intensity,
            ["opacity"] = o.Opacity,
            ["zIndex"] = o.ZIndex,
        };
        if (o.Weight is { } weight)
        {
            // With no property and no number, the weight becomes the literal 1.0.
            options["weight"] = weight.Property is null
                ? JsonValue.Create(weight.Number ?? 1.0)
                : new JsonObject { ["property"] = weight.Property, ["default"] = 1 };
        }
        if (o.Colors is not null)
        {
            options["colors"] = new JsonArray([.. o.Colors.Select(c => (JsonNode?)JsonValue.Create(c))]);
        }
        if (o.MinZoom is { } minZoom) { options["minzoom"] = minZoom; }
        if (o.MaxZoom is { } maxZoom) { options["maxzoom"] = maxZoom; }
        if (o.Slot is { } slot)
        {
            options["slot"] = SMapSlots.Name(slot);
        }
        if (o.Blur is { } blur)
        {
            options["blur"] = blur;
        }
        if (o.MinOpacity is { } minOpacity)
        {
            // Clamped into 0–1, so 1.4 is sent as 1 and -0.2 as 0.
            options["minOpacity"] = Math.Clamp(minOpacity, 0, 1);
        }
        return Native("addHeatmap", id, (JsonObject)collection.DeepClone(), options);
    }

    internal static JsonObject Models(string id, JsonObject collection, SMapModelOptions o)
    {
        var values = new Dictionary<string, Func<JsonObject, JsonNode?>>(StringComparer.Ordinal);
        var options = new JsonObject
        {
            ["model"] = o.Model,
            ["rotate"] = new JsonArray([.. o.Rotate.Select(d => (JsonNode?)JsonValue.Create(d))]),
        };
        // Each of size, heading and altitude is optional and has its own fallback: 1, 0 and 0.
        // Like opacity for markers, each becomes a literal or a property reference plus a reader.
        foreach (var (name, value, fallback) in new (string, SMapFeatureValue<double>?, double)[]
        {
            ("size", o.Size, 1), ("heading", o.Heading, 0), ("altitude", o.Altitude, 0),
        })
        {
            if (value is null)
            {
                continue;
            }
            options[name] = Value(value, name, fallback);
            if (Reader(value, fallback) is { } r)
            {
                values[name] = r;
            }
        }
        if (o.IdProperty is not null)
        {
            options["idProperty"] = o.IdProperty;
        }
        if (o.MinZoom is { } minZoom) { options["minzoom"] = minZoom; }
        // Runs before Computed, so any values that Style registers are written into the data.
        SMapPageJson.Style(o.Color, "color", options, values, "");
        return Native("addModels", id, Computed(collection, values), options);
    }

    /// <summary>
    /// Tms chooses the "tms" scheme, and everything else is sent as "xyz". The optional zooms and
    /// attribution are omitted when null.
    /// </summary>
    internal static JsonObject Imagery(SMapBaseImagery b)
    {
        var o = new JsonObject
        {
            ["tiles"] = new JsonArray([.. b.Tiles.Select(t => (JsonNode?)JsonValue.Create(t))]),
            ["tileSize"] = b.TileSize,
            ["scheme"] = b.Tms ? "tms" : "xyz",
            ["labels"] = b.Labels,
        };
        if (b.MinZoom is { } minZoom) { o["minzoom"] = minZoom; }
        if (b.MaxZoom is { } maxZoom) { o["maxzoom"] = maxZoom; }
        if (b.Attribution is not null) { o["attribution"] = b.Attribution; }
        return o;
    }

    /// <summary>
    /// Hillshade is either an object carrying the exaggeration or the literal false.
    /// </summary>
    internal static JsonObject Terrain(SMapTerrain t)
    {
        var o = new JsonObject
        {
            ["tiles"] = new JsonArray([.. t.Tiles.Select(x => (JsonNode?)JsonValue.Create(x))]),
            ["encoding"] = t.Encoding,
            ["tileSize"] = t.TileSize,
            ["maxzoom"] = t.MaxZoom,
            ["hillshade"] = t.Hillshade ? new JsonObject { ["exaggeration"] = t.HillshadeExaggeration } : false,
        };
        if (t.Attribution is not null) { o["attribution"] = t.Attribution; }
        return o;
    }

    /// <summary>
    /// Each optional field is left out when null rather than sent as null.
    /// </summary>
    internal static JsonObject Google(SMapGoogleBase g)
    {
        var o = new JsonObject { ["maxzoom"] = g.MaxZoom, ["labels"] = g.Labels };
        if (g.Session is not null) { o["session"] = g.Session; }
        if (g.Key is not null) { o["key"] = g.Key; }
        if (g.Tiles is not null) { o["tiles"] = g.Tiles; }
        if (g.Viewport is not null) { o["viewport"] = g.Viewport; }
        return o;
    }

    /// <summary>
    /// The label is sent as the tool's title. Each base may carry a style, imagery and a Google
    /// base, each built by the methods above.
    /// </summary>
    internal static JsonObject LayersTool(SMapLayersTool t, string label)
    {
        var o = new JsonObject
        {
            ["title"] = label,
            ["base"] = new JsonArray([.. t.Bases.Select(b =>
            {
                var baseOptions = new JsonObject { ["id"] = b.Id, ["label"] = b.Label };
                if (b.Style is not null) { baseOptions["style"] = b.Style; }
                if (b.Imagery is not null) { baseOptions["imagery"] = Imagery(b.Imagery); }
                if (b.Google is not null) { baseOptions["google"] = Google(b.Google); }
                return (JsonNode?)baseOptions;
            })]),
            ["overlays"] = new JsonArray([.. t.Overlays.Select(v => (JsonNode?)new JsonObject
            {
                ["id"] = v.Id, ["label"] = v.Label, ["visible"] = v.Visible,
                ["layers"] = new JsonArray([.. v.Layers.Select(l => (JsonNode?)JsonValue.Create(l))]),
            })]),
        };
        if (t.Value is not null) { o["value"] = t.Value; }
        return o;
    }

    /// <summary>
    /// The toolbar is false when unset or None. Corner would turn None into "top-right", so None is
    /// checked here. Modes are sent as lowercased enum names, and features are deep-cloned before
    /// being attached.
    /// </summary>
    internal static JsonObject Draw(SMapDrawOptions o, JsonObject? features)
    {
        var options = new JsonObject
        {
            ["modes"] = new JsonArray([.. o.Modes.Select(m => (JsonNode?)m.ToString().ToLowerInvariant())]),
            ["snap"] = o.Snap,
            ["color"] = o.Color,
            ["toolbar"] = o.Toolbar is not { } pos || pos == SMapToolPosition.None ? false : Corner(pos),
        };
        if (o.Labels is not null)
        {
            var labels = new JsonObject();
            foreach (var (mode, label) in o.Labels)
            {
                labels[mode] = label;
            }
            options["labels"] = labels;
        }
        if (features is not null)
        {
            options["features"] = features.DeepClone();
        }
        SMapPageJson.Draw(o, options);
        return options;
    }

    internal static bool IsGoogleOrBing(string url)
    {
        var clean = url.Replace("{", "", StringComparison.Ordinal)
                       .Replace("}", "", StringComparison.Ordinal);
        var host = Uri.TryCreate(clean, UriKind.Absolute, out var u) ? u.Host : clean;
        host = host.ToLowerInvariant();
        return new[] { "google.", "googleapis.com", "gstatic.com", "ggpht.com",
            "virtualearth.net", "bing.com", "bing.net" }
            .Any(h => host.Contains(h, StringComparison.Ordinal));
    }

    /// <summary>
    /// The data and options nodes are attached, not copied, so they must not already belong to
    /// another node.
    /// </summary>
    internal static JsonObject Native(string op, string layer, JsonObject data, JsonObject options) => new()
    {
        ["cmd"] = "native",
        ["op"] = op,
        ["layer"] = layer,
        ["data"] = data,
        ["options"] = options,
    };

    /// <summary>
    /// A bare command with only an operation, and no layer, data or options.
    /// </summary>
    internal static JsonObject Op(string op) => new() { ["cmd"] = "native", ["op"] = op };
}
