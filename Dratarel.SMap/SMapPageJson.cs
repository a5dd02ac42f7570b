/*
 * Builds the JSON option objects the web map reads for point, line, polygon, marker and circle
 * layers, and turns the page's replies back into positions, bounds, pixels and events. Each layer
 * builder writes fixed values straight into an options object. Feature-dependent values are
 * registered as named functions in a shared values dictionary, and the option points at them by
 * property name. Data later hands those functions to SMapNativeCommands.Computed, so every Style
 * call for a layer must run before its collection is prepared. Smaller helpers cover camera and
 * fit options, easing curves, image and export settings, search and drawing.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

// Translates the map's options and values into the JSON the web map reads, and its replies back.
internal static class SMapPageJson
{
    // The internal property a styled feature's key travels under.
    internal const string KeyProperty = "__smap_k";

    // A value as JSON, for a look's fixed part. Handles the shapes a look actually carries; the
    // fallback is the value's string form.
    internal static JsonNode? ToNode(object? v) => v switch
    {
        null => null,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        double d => JsonValue.Create(d),
        float f => JsonValue.Create((double)f),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        IEnumerable<double> ds => new JsonArray(ds.Select(static x => (JsonNode?)JsonValue.Create(x)).ToArray()),
        JsonNode node => node.DeepClone(),
        _ => JsonValue.Create(Convert.ToString(v, CultureInfo.InvariantCulture)),
    };

    // One look field as its native expression, registering the runtime function a feature-
    // dependent value needs: the field is that function's name behind the style's namespace.
    internal static void Style<T>(SMapFeatureValue<T>? v, string key, JsonObject options,
        Dictionary<string, Func<JsonObject, JsonNode?>> values, T fallback)
    {
        // A null field writes nothing, so whatever options already holds under this key stays as
        // it was.
        if (v == null) return;
        if (v.IsConstant)
        {
            // A constant needs no feature, so it is read once against an empty property object and
            // written as a literal.
            options[key] = ToNode(v.Read(new JsonObject(), fallback));
            return;
        }
        // For key "radius" this registers values["fn_radius"] and writes options["radius"] =
        // {"property":"__smap_fn_radius"}. A second call with the same key replaces the earlier
        // function.
        var fn = "fn_" + key;
        values[fn] = props =>
        {
            var value = v.Read(props, fallback);
            // An empty double sequence, such as a feature with no dash pattern, becomes null
            // rather than an empty JSON array. A constant empty sequence still goes through ToNode
            // and is written as [].
            return value is IEnumerable<double> ds && !ds.Any() ? null : ToNode(value);
        };
        options[key] = new JsonObject { ["property"] = "__smap_" + fn };
    }

    // A collection's features, each carrying its key as a property, so a data update can address
    // them.
    internal static JsonObject Keyed(JsonObject collection, string idProperty)
    {
        // A collection without a features array is returned unchanged. Otherwise the features are
        // edited in place and the same instance is returned.
        if (collection["features"] is not JsonArray features) return collection;
        for (var i = 0; i < features.Count; i++)
        {
            // Entries that are not objects are skipped, but i still advances, so later features
            // keep keys based on their real position in the array.
            if (features[i] is not JsonObject f) continue;
            // Missing or non-object properties are replaced by a fresh object so the key always
            // has somewhere to go.
            if (f["properties"] is not JsonObject props)
            {
                props = new JsonObject();
                f["properties"] = props;
            }
            props[KeyProperty] = SMapNativeCommands.Key(f, i, idProperty);
        }
        return collection;
    }

    // A data layer's collection, ready to set: the computed values folded into the features, and
    // the keys they are addressed by.
    internal static JsonObject Data(JsonObject collection,
        IReadOnlyDictionary<string, Func<JsonObject, JsonNode?>> values, string? idProperty, bool keys)
    {
        // Computed values are folded in before keying, so keyed features also carry their computed
        // properties. Keys are added only when the caller asks for them, as Keys reports for
        // layers with handlers.
        var computed = SMapNativeCommands.Computed(collection, values);
        return keys ? Keyed(computed, idProperty!) : computed;
    }

    // What every styled layer shares: the identifying key, the named looks and who they apply to,
    // what fires, and the popup.
    private static void Common<TLook>(JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> values,
        string? idProperty, IReadOnlyList<SMapState<TLook>>? states, Func<TLook, JsonObject> look,
        bool hoverState, bool hover, bool dbl, bool context, Func<JsonObject, string>? popup, string? sortProperty)
    {
        if (idProperty != null) options["idProperty"] = idProperty;
        // Each state's look is stored under its name, so two states with the same name leave only
        // the later one.
        if (states is { Count: > 0 })
        {
            var named = new JsonObject();
            foreach (var s in states) named[s.Name] = look(s.Look);
            options["states"] = named;
        }
        if (hoverState) options["hoverState"] = true;

        // Event names are added in a fixed order (hover, dblclick, contextmenu), and the events
        // option is left out entirely when no handler is set.
        var events = new JsonArray();
        if (hover) events.Add("hover");
        if (dbl) events.Add("dblclick");
        if (context) events.Add("contextmenu");
        if (events.Count > 0) options["events"] = events;

        if (popup != null)
        {
            // The popup is registered like any feature-dependent field, under "popup", and the
            // layer is told to read it from "__smap_popup".
            values["popup"] = props => popup(props);
            options["popupProperty"] = "__smap_popup";
        }
        if (sortProperty != null) options["sortProperty"] = sortProperty;
    }

    // What every label layer shares: whether a symbol may overlap others, which labels win when
    // they collide, and the symbols' size.
    private static void Labels(JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> values,
        bool? allowOverlap, SMapFeatureValue<double>? priority, SMapFeatureValue<double>? labelSize)
    {
        if (allowOverlap.HasValue) options["allowOverlap"] = allowOverlap.Value;
        // The fallbacks are a priority of 0 and a label size of 12 when a feature-dependent value
        // has nothing for a feature.
        Style(priority, "priority", options, values, 0);
        Style(labelSize, "labelSize", options, values, 12);
    }

    private static JsonObject Look(params (string, object?)[] parts)
    {
        // Null parts are left out instead of being written as JSON null, so the page only sees the
        // fields a look sets. Values go through ToNode, so a double sequence becomes an array.
        var o = new JsonObject();
        foreach (var (k, v) in parts)
            if (v != null) o[k] = ToNode(v);
        return o;
    }

    /// <summary>
    /// A state's point look uses the same field names as the layer's own point options, so a state
    /// overrides them by name.
    /// </summary>
    internal static JsonObject PointLook(SMapPointLook l) => Look(
        ("color", l.Color), ("radius", l.Radius), ("strokeColor", l.StrokeColor), ("strokeWidth", l.StrokeWidth),
        ("opacity", l.Opacity), ("iconColor", l.IconColor));

    internal static JsonObject LineLook(SMapLineLook l) => Look(("color", l.Color), ("width", l.Width), ("opacity", l.Opacity));

    internal static JsonObject PolygonLook(SMapPolygonLook l) => Look(
        ("fill", l.Fill), ("opacity", l.Opacity), ("outline", l.Outline), ("outlineWidth", l.OutlineWidth));

    // Whether any event handler needs the features keyed.
    internal static bool Keys(SMapPointOptions o) => o.OnHover != null || o.OnDoubleClick != null || o.OnContextMenu != null;
    internal static bool Keys(SMapLineOptions o) => o.OnHover != null || o.OnDoubleClick != null || o.OnContextMenu != null;
    internal static bool Keys(SMapPolygonOptions o) => o.OnHover != null || o.OnDoubleClick != null || o.OnContextMenu != null;
    internal static bool Keys(SMapMarkerOptions o) => o.OnHover != null || o.OnDoubleClick != null || o.OnContextMenu != null;

    // A point layer's build-time options, ready for a render or an update.
    internal static void Points(SMapPointOptions o, JsonObject options,
        Dictionary<string, Func<JsonObject, JsonNode?>> values, Func<string, bool> isAppImage)
    {
        // Common and Labels run before the look fields, so a look field written by Style is the
        // last word for its key.
        Common(options, values, o.IdProperty, o.States, PointLook, o.HoverState, o.OnHover != null,
            o.OnDoubleClick != null, o.OnContextMenu != null, o.Popup, o.SortProperty);
        Labels(options, values, o.AllowOverlap, o.Priority, o.LabelSize);
        Style(o.ColorValue, "color", options, values, o.Color);
        Style(o.RadiusValue, "radius", options, values, o.Radius);
        Style(o.StrokeColorValue, "strokeColor", options, values, o.StrokeColor);
        Style(o.StrokeWidthValue, "strokeWidth", options, values, o.StrokeWidth);
        // The opacity fallback is 1, which means fully opaque.
        Style(o.Opacity, "opacity", options, values, 1);
        if (o.Rotation != null)
        {
            Style(o.Rotation, "rotation", options, values, 0);
            // Alignment is written only together with a rotation, and any value other than
            // Viewport is sent as "map".
            options["rotationAlignment"] = o.RotationAlignment == SMapRotationAlignment.Viewport ? "viewport" : "map";
        }
        Style(o.IconColor, "iconColor", options, values, "#000000");
        if (o.IconProperty != null) options["iconProperty"] = o.IconProperty;
        // The icon is written only when isAppImage accepts its name. Otherwise no icon option is
        // set.
        if (o.Icon != null && isAppImage(o.Icon)) options["icon"] = o.Icon;
        if (o.Cluster != null)
        {
            // The cluster's options are already set; only the tap behaviour is added here.
            if (options["cluster"] is JsonObject cluster)
            {
                // Zoom-on-tap is the page's behaviour unless it is switched off, so only the false
                // case is sent.
                if (!o.Cluster.ZoomOnTap) cluster["zoomOnClick"] = false;
                if (o.Cluster.OnTap != null) cluster["tap"] = true;
            }
        }
    }

    internal static void Lines(SMapLineOptions o, JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> values)
    {
        Common(options, values, o.IdProperty, o.States, LineLook, o.HoverState, o.OnHover != null,
            o.OnDoubleClick != null, o.OnContextMenu != null, o.Popup, o.SortProperty);
        Labels(options, values, o.AllowOverlap, o.Priority, o.LabelSize);
        Style(o.ColorValue, "color", options, values, o.Color);
        Style(o.WidthValue, "width", options, values, o.Width);
        Style(o.OpacityValue, "opacity", options, values, o.Opacity);
        // With an empty dash fallback, features without a dash get null through the function path,
        // so they draw solid.
        Style(o.DashValue, "dash", options, values, Array.Empty<double>());
        if (o.Arrows is { } arrows) options["arrows"] = Arrows(arrows);
    }

    internal static JsonObject Arrows(SMapLineArrows a)
    {
        var o = new JsonObject
        {
            ["spacing"] = a.Share is { } s ? (Math.Clamp(s, 0, 1) * 100).ToString("0.###", CultureInfo.InvariantCulture) + "%" : a.Spacing,
            ["size"] = a.Size,
            ["opacity"] = a.Opacity,
        };
        if (a.Color != null) o["color"] = a.Color;
        return o;
    }

    internal static void Polygons(SMapPolygonOptions o, JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> values)
    {
        Common(options, values, o.IdProperty, o.States, PolygonLook, o.HoverState, o.OnHover != null,
            o.OnDoubleClick != null, o.OnContextMenu != null, o.Popup, o.SortProperty);
        // With a fill given but no outline in either form, any outline already in options is
        // removed. The outline Style call below then writes nothing, so the layer has no outline.
        if (o.FillValue != null)
        {
            Style(o.FillValue, "fill", options, values, o.Fill);
            if (o.Outline == null && o.OutlineValue == null) options.Remove("outline");
        }
        // Without an explicit opacity, extruded polygons default to 0.8 and flat ones to 0.35.
        Style(o.OpacityValue, "opacity", options, values, o.Opacity ?? (o.Extrude != null ? 0.8 : 0.35));
        // The outline falls back to the fill colour.
        Style(o.OutlineValue, "outline", options, values, o.Outline ?? o.Fill);
        Style(o.OutlineWidthValue, "outlineWidth", options, values, o.OutlineWidth);
        Style(o.OutlineDash, "outlineDash", options, values, Array.Empty<double>());
    }

    internal static void Markers(SMapMarkerOptions o, JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> values)
    {
        // Markers carry no id property, states or sort order, only events, hover state and the
        // popup.
        Common<SMapPointLook>(options, values, null, null, PointLook, o.HoverState, o.OnHover != null,
            o.OnDoubleClick != null, o.OnContextMenu != null, o.Popup, null);
    }

    // A circle layer is drawn as polygons around its centres: `steps` is the ring's segment count.
    internal static JsonObject Circles(string id, JsonObject collection, SMapCircleOptions o)
    {
        // Circles reuse the polygon parts of their area options. Extrusion is dropped, the radius
        // is added with a fallback of 0, and tap is always on.
        var (f, values) = SMapCommands.PolygonParts(o.Area);
        f.Remove("extrude");
        Style(o.Radius, "radius", f, values, 0);
        f["steps"] = o.Steps;
        f["tap"] = true;
        return SMapNativeCommands.Native("addCircles", id, Data(collection, values, o.Area.IdProperty,
            Keys(o.Area)), f);
    }

    internal static JsonObject CircleData(JsonObject collection, SMapCircleOptions o)
    {
        // The options are discarded here and only the values are rebuilt. This registers the same
        // function names as Circles, so a data update computes the same properties the layer was
        // rendered with.
        var (_, values) = SMapCommands.PolygonParts(o.Area);
        Style(o.Radius, "radius", new JsonObject(), values, 0);
        return Data(collection, values, o.Area.IdProperty, Keys(o.Area));
    }

    /// <summary>
    /// The order is longitude first, then latitude, unlike SMapLatLng's constructor.
    /// </summary>
    internal static JsonArray LngLat(SMapLatLng p) => new(p.Lng, p.Lat);
    /// <summary>
    /// Bounds are sent as west, south, east, north, the same order ReadBounds passes to SMapBounds.
    /// </summary>
    internal static JsonNode Fit(SMapBounds b) => new JsonArray(b.West, b.South, b.East, b.North);
    internal static JsonNode Fit(IEnumerable<SMapLatLng> positions) => new JsonArray(positions.Select(static p => (JsonNode?)LngLat(p)).ToArray());
    internal static JsonObject FitOptions(SMapFitOptions? o)
    {
        o ??= new SMapFitOptions();
        // Without explicit padding, every side gets 40.
        var pad = o.Padding ?? SMapPadding.All(40);
        var fit = new JsonObject
        {
            ["padding"] = new JsonObject { ["top"] = pad.Top, ["bottom"] = pad.Bottom, ["left"] = pad.Left, ["right"] = pad.Right },
            ["maxZoom"] = o.MaxZoom,
        };
        if (o.Pitch != null) fit["pitch"] = o.Pitch.Value;
        if (o.Bearing != null) fit["bearing"] = o.Bearing.Value;
        // Durations are sent in milliseconds, so 1.5 seconds becomes 1500.
        if (o.Duration != null) fit["duration"] = o.Duration.Value.TotalMilliseconds;
        return fit;
    }

    internal static JsonObject CameraOptions(SMapCameraOptions o, TimeSpan? duration = null)
    {
        var camera = new JsonObject();
        if (o.Center is { } c) camera["center"] = LngLat(c);
        if (o.Zoom != null) camera["zoom"] = o.Zoom.Value;
        if (o.Bearing != null) camera["bearing"] = o.Bearing.Value;
        if (o.Pitch != null) camera["pitch"] = o.Pitch.Value;
        if (duration != null) camera["duration"] = duration.Value.TotalMilliseconds;
        return camera;
    }

    /// <summary>The frame-rate cap the page is sent: null or anything below 1 is no cap, 0.</summary>
    internal static int MaxFps(int? fps) => fps is > 0 ? fps.Value : 0;

    /// <summary>Whether the page says it kept what it was sent; anything but true is no.</summary>
    internal static bool ReadKept(JsonNode? answer) => answer is JsonValue v && v.TryGetValue<bool>(out var kept) && kept;

    // The easing, sampled along the flight: the engine follows it between the two ends.
    internal static JsonArray? Easing(Func<double, double>? easing)
    {
        if (easing == null) return null;
        // The curve has 33 samples, at t = 0, 1/32 and so on up to 1, so both ends are included.
        // For example, i = 16 samples the easing at 0.5.
        var curve = new JsonArray();
        const int steps = 32;
        for (var i = 0; i <= steps; i++) curve.Add(easing(i / (double)steps));
        return curve;
    }

    // The shapes a read brings back down, in either of the forms a position is written in.
    internal static SMapLatLng? ReadLngLat(JsonNode? n)
    {
        // The array form is [lng, lat], and extra elements are ignored. SMapLatLng takes latitude
        // first, hence the swapped arguments.
        if (n is JsonArray a && a.Count >= 2 && Num(a[0]) is { } lng && Num(a[1]) is { } lat) return new SMapLatLng(lat, lng);
        if (n is JsonObject o && Num(o["lng"]) is { } lng2 && Num(o["lat"]) is { } lat2) return new SMapLatLng(lat2, lng2);
        return null;
    }
    /// <summary>
    /// Exactly two corners are accepted, south-west then north-east. Any other count or an
    /// unreadable corner gives null.
    /// </summary>
    internal static SMapBounds? ReadBounds(JsonNode? n) =>
        n is JsonArray a && a.Count == 2 && ReadLngLat(a[0]) is { } sw && ReadLngLat(a[1]) is { } ne
            ? new SMapBounds(sw.Lng, sw.Lat, ne.Lng, ne.Lat) : null;
    internal static SMapPixel? ReadPixel(JsonNode? n)
    {
        // The object form {x, y} is tried first, then the array form [x, y].
        if (n is JsonObject o && Num(o["x"]) is { } x && Num(o["y"]) is { } y) return new SMapPixel(x, y);
        if (n is JsonArray a && a.Count >= 2 && Num(a[0]) is { } x2 && Num(a[1]) is { } y2) return new SMapPixel(x2, y2);
        return null;
    }

    /// <summary>
    /// The numeric types are tried in turn: double, int, long, float, decimal. Null, arrays and
    /// objects give null.
    /// </summary>
    internal static double? Num(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<double>(out var d) ? d : v.TryGetValue<int>(out var i) ? i
        : v.TryGetValue<long>(out var l) ? l : v.TryGetValue<float>(out var f) ? f : v.TryGetValue<decimal>(out var m) ? (double)m : null
        : null;
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Position and pixel are read independently, so either one can be null while the other is
    /// present.
    /// </summary>
    internal static (SMapLatLng? Position, SMapPixel? Point) Where(JsonObject m)
        => (Num(m["lng"]) is { } lng && Num(m["lat"]) is { } lat ? new SMapLatLng(lat, lng) : null,
            Num(m["x"]) is { } x && Num(m["y"]) is { } y ? new SMapPixel(x, y) : null);
    /// <summary>
    /// Every kind without a web name shares "smap.unavailable".
    /// </summary>
    internal static string WebName(SMapEventType t) => t switch
    {
        SMapEventType.Move => "move",
        SMapEventType.MoveEnd => "moveend",
        SMapEventType.ZoomEnd => "zoomend",
        SMapEventType.Click => "click",
        SMapEventType.DoubleClick => "dblclick",
        SMapEventType.ContextMenu => "contextmenu",
        SMapEventType.MouseMove => "mousemove",
        _ => "smap.unavailable",
    };
    /// <summary>
    /// This scans all enum values and returns the first whose web name matches. "smap.unavailable"
    /// therefore maps to whichever unmapped kind comes first in declaration order. A null or
    /// unknown name gives null, because FirstOrDefault over nullable values defaults to null.
    /// </summary>
    internal static SMapEventType? FromWebName(string? name) =>
        Enum.GetValues<SMapEventType>().Cast<SMapEventType?>().FirstOrDefault(t => WebName(t!.Value) == name);
    internal static SMapUnavailableReason? Reason(string? r) => r switch
    {
        "forbidden" => SMapUnavailableReason.Forbidden,
        "unreachable" => SMapUnavailableReason.Unreachable,
        "unsupported" => SMapUnavailableReason.Unsupported,
        _ => null,
    };
    internal static SMapEvent? Event(JsonObject m)
    {
        var name = Str(m["event"]);
        // An event the library does not know yields null instead of an event with no kind.
        if (FromWebName(name) is not { } kind) return null;
        var (pos, pt) = Where(m);
        return new SMapEvent(name!)
        {
            Kind = kind, Position = pos, Point = pt, Center = ReadLngLat(m["center"]),
            Zoom = Num(m["zoom"]), Bearing = Num(m["bearing"]), Pitch = Num(m["pitch"]),
        };
    }
    // The map's report that it cannot be shown, with the reason and error it gives.
    internal static SMapEvent Unavailable(JsonObject m) => new("smap.unavailable")
        { Kind = SMapEventType.Unavailable, Reason = Reason(Str(m["reason"])), Error = Str(m["error"]) };

    // An image's registration options, defaults taken.
    internal static JsonObject ImageOptions(SMapImageOptions? o)
    {
        // Sdf is sent only when set. The pixel ratio is always sent, with the default options'
        // value when none are given.
        o ??= new SMapImageOptions();
        var r = new JsonObject { ["pixelRatio"] = o.PixelRatio };
        if (o.Sdf) r["sdf"] = true;
        return r;
    }

    // The content type of the returned bytes, from their signature.
    internal static string ImageType(byte[] b) =>
        b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? "image/jpeg"
        : b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
        && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50 ? "image/webp"
        : b.Length >= 3 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 ? "image/gif"
        : "image/png";

    // The map's export options, defaults taken.
    internal static JsonObject ExportOptions(SMapExportOptions? o)
    {
        o ??= new SMapExportOptions();
        var r = new JsonObject { ["format"] = o.Format == SMapExportFormat.Jpeg ? "jpeg" : "png" };
        // Quality is sent only for JPEG and is clamped to the range 0 to 1.
        if (o.Format == SMapExportFormat.Jpeg) r["quality"] = Math.Clamp(o.Quality, 0, 1);
        if (o.PixelRatio != null) r["pixelRatio"] = o.PixelRatio.Value;
        if (o.Background != null) r["background"] = o.Background;
        return r;
    }

    // The bytes a `data:` URL names; a non-base64 form is refused.
    internal static byte[] DataUrlBytes(string url)
    {
        // The URL must start with "data:", contain a comma, and have a header before the first
        // comma that ends in ";base64". Everything after that comma is decoded, and malformed
        // base64 makes Convert.FromBase64String throw a FormatException.
        var i = url.IndexOf(',', StringComparison.Ordinal);
        if (!url.StartsWith("data:", StringComparison.Ordinal) || i < 0 || !url.AsSpan(0, i).EndsWith(";base64", StringComparison.Ordinal))
            throw new SMapException(SMapErrorKind.Format, "the map's picture is not a data URL");
        return Convert.FromBase64String(url[(i + 1)..]);
    }

    internal static JsonObject SearchOptions(SMapSearchOptions o)
    {
        // The timing values go out in milliseconds. Minimum characters and zoom are always sent,
        // while the placeholder and result limit are sent only when set.
        var w = new JsonObject
        {
            ["minChars"] = o.MinChars, ["zoom"] = o.Zoom,
            ["debounce"] = o.Debounce.TotalMilliseconds, ["duration"] = o.Duration.TotalMilliseconds,
        };
        if (o.Placeholder != null) w["placeholder"] = o.Placeholder;
        if (o.MaxResults != null) w["maxResults"] = o.MaxResults.Value;
        return w;
    }

    internal static JsonArray SearchResults(IEnumerable<SMapSearchResult> results) =>
        new(results.Select(static x =>
        {
            // Every result has a label. Its position and bounds are optional, and bounds use the
            // same west, south, east, north order as Fit.
            var o = new JsonObject { ["label"] = x.Label };
            if (x.Position is { } p) o["lngLat"] = LngLat(p);
            if (x.Bounds is { } b) o["bounds"] = Fit(b);
            return (JsonNode)o;
        }).ToArray());

    // Drawing's switches, onto the engine's own vocabulary.
    internal static void Draw(SMapDrawOptions o, JsonObject r)
    {
        // Only switches that differ from the page's assumed defaults are written, so
        // self-intersection is sent only when it is disallowed.
        if (o.OnDrawing != null) r["drawing"] = true;
        if (o.Measure) r["measure"] = true;
        if (!o.AllowSelfIntersection) r["allowSelfIntersection"] = false;
        if (o.SnapLayers is { Count: > 0 } snap) r["snapLayers"] = new JsonArray(snap.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        // Named styles are sent only when both a style property and styles are given. Each style
        // goes through Look, so its unset fields are left out.
        if (o.StyleProperty != null && o.Styles != null)
        {
            r["styleProperty"] = o.StyleProperty;
            var named = new JsonObject();
            foreach (var (name, st) in o.Styles)
                named[name] = Look(("color", st.Color), ("fill", st.Fill), ("fillOpacity", st.FillOpacity),
                    ("width", st.Width), ("opacity", st.Opacity), ("dash", st.Dash));
            r["styles"] = named;
        }
    }

    // The draw pane's settled geometry, unpacked once.
    internal static SMapDrawingEvent Drawing(JsonObject e) => new(
        Str(e["mode"]) ?? "edit", (e["feature"]?.DeepClone()) as JsonObject,
        Num(e["length"]) ?? 0, Num(e["area"]) ?? 0, Num(e["radius"]),
        e["valid"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b);
}
