/*
 * Serves a map platform's tile paths and offline patches from a JSON contract embedded as text,
 * parsed once on first use and read through Str, Int and Contract. The tile helpers check layer ids and
 * composite parts against the contract's patterns, then put them into its path templates. The
 * encoding, refresh and offline query helpers build on the same id check. The patch helpers read a
 * downloaded manifest and the archive's file names, check the archive name, collect the files the
 * patch replaces and sort its removed tile-id runs, which InRanges then searches. Spec hands out a
 * deep copy, so a caller's edits never reach the shared node.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratarel.SMap;

/// <summary>The tile backend's wiring.</summary>
public static class SMapTileSources
{
    /// <summary>A fresh copy of the contract, for a caller's own check.</summary>
    public static JsonObject Spec() => (JsonObject)SpecNode.Value.DeepClone();

    /// <summary>
    /// Lazy&lt;T&gt; with its default mode builds this once, even when threads race, and the cast
    /// expects the text's top level to be an object.
    /// </summary>
    private static readonly Lazy<JsonObject> SpecNode = new(() => (JsonObject)JsonNode.Parse(
        """{"version":1,"services":{"layerTileJson":"/v1/tiles/layer/{id}","layerTiles":"/v1/tiles/layer/{id}/{z}/{x}/{y}","compositeTileJson":"/v1/tiles/{parts}","compositeTiles":"/v1/tiles/{parts}/{z}/{x}/{y}","rasterSourceTileJson":"/v1/raster-sources/{id}","rasterSourceTiles":"/v1/raster-sources/{id}/{z}/{x}/{y}","iconSet":"/v1/sprites/icons/{set}","offlinePatch":"/v1/offline/patch"},"layerId":{"pattern":"^(b[0-9]+\\.[a-z][a-z0-9_]*(\\.[A-Za-z0-9_-]+)*|op[0-9]+\\.[A-Za-z0-9_-]+)$","maxLength":64},"zoom":{"min":0,"max":16},"drawKinds":["points","lines","polygons"],"kinds":{"regions":"polygons","zones":"polygons","sites":"points","devices":"points","stops":"points","orders":"points"},"composite":{"maxParts":4,"partPattern":"^([a-z0-9][a-z0-9_-]{0,63}|layer:.+)$","layerPrefix":"layer:"},"cluster":{"flag":"cluster","property":"point_count","steps":[14,50,18,500,24,5000,30],"color":"#4f46e5","zoomStep":2},"refresh":{"fastKinds":["stops","orders"],"fastSeconds":10,"seconds":60},"retry":{"status":503,"code":"layer_loading","tries":3,"defaultSeconds":1},"token":{"leadSeconds":60,"query":"token"},"encodings":["mvt","mlt","auto"],"defaultEncoding":"mvt","encodingQuery":"encoding","patch":{"fromQuery":"from","styleHashQuery":"style_hash","upToDateStatus":204,"conflictStatus":409,"conflictCode":"full_required","manifest":"manifest.json","archive":"patch.pmtiles","archiveKey":"archive_file","regionArchive":"region.pmtiles","regionVersion":"archive_version","regionStyleHash":"style_hash","kind":"patch","fromKey":"from_version","toKey":"archive_version","removedKey":"removed","styleHashKey":"style_hash","styleFileKey":"style_file","replaces":["style.json","sprites/","fonts/","layers/"]},"offlineLayers":{"query":"layers","dir":"layers/","suffix":".pmtiles","manifestKey":"layers","max":8},"icons":{"platformSet":"platform","customSet":"custom:","customPrefix":"c-","offlineFile":{"from":":","to":"-"}},"rasterSource":{"pattern":"^(rs_[A-Za-z0-9_-]{1,61}|[a-z0-9][a-z0-9_-]{0,63})$"},"pmtiles":{"headerBytes":127,"rootMax":16384,"leafEntries":4096}}"""));

    internal static JsonObject Contract => SpecNode.Value;

    /// <summary>
    /// Walks the keys from the contract's root; a missing key or a non-string leaf throws rather
    /// than returning a default, so every path must match the contract exactly.
    /// </summary>
    internal static string Str(params string[] path)
    {
        JsonNode n = Contract;
        foreach (var k in path) n = n[k]!;
        return n.GetValue<string>();
    }

    /// <summary>
    /// Same walk as Str for numbers, e.g. Int("composite", "maxParts") gives 4.
    /// </summary>
    internal static int Int(params string[] path)
    {
        JsonNode n = Contract;
        foreach (var k in path) n = n[k]!;
        return n.GetValue<int>();
    }

    // The pattern's "$" is end of input -- .NET's also matches before a final
    // line feed -- so "^x$" becomes "^x\z", the same language either engine
    // tests.
    private static readonly Lazy<Regex> LayerIdPattern = new(() => Pattern(Str("layerId", "pattern")));
    private static readonly Lazy<Regex> PartPattern = new(() => Pattern(Str("composite", "partPattern")));
    private static readonly Lazy<Regex> RasterPattern = new(() => Pattern(Str("rasterSource", "pattern")));
    /// <summary>
    /// Accepts "custom:" and a non-empty name of letters, digits, '_' or '-'; \z keeps a trailing
    /// line feed out.
    /// </summary>
    private static readonly Regex CustomSet = new("^custom:[A-Za-z0-9_-]+\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Each match runs from the region marker up to a quote, '?', '#' or backslash, so it stays
    /// inside one JSON string and leaves out any query or fragment.
    /// </summary>
    private static readonly Regex RegionSprite = new("\\{\\{REGION_DIR\\}\\}/sprites/[^\"?#\\\\]*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only a final '$' is swapped, so the layer id pattern's closing ")$" becomes ")\z" and
    /// "b1.stops" followed by a line feed no longer matches.
    /// </summary>
    private static Regex Pattern(string js) => new(
        js.EndsWith('$') ? js[..^1] + @"\z" : js,
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Validation errors are ArgumentExceptions with this prefix; PatchParts relies on that type to
    /// rewrap them.
    /// </summary>
    private static ArgumentException Error(string message) => new("sMap: " + message);

    // ---- tiles -------------------------------------------------------

    /// <summary>Whether the id is a business layer id the surface will carry.</summary>
    public static bool IsLayerId(string id) =>
        id != null && id.Length <= Int("layerId", "maxLength") && LayerIdPattern.Value.IsMatch(id);

    /// <summary>
    /// The layer part of a business layer id — <c>"b123.stops.55"</c> to
    /// <c>"stops"</c>. Any other string throws.
    /// </summary>
    public static string SourceLayer(string id)
    {
        if (!IsLayerId(id)) throw Error($"\"{id}\" is not a business layer id");
        // A matching id has at least one dot, so index 1 exists: "b123.stops.55" gives "stops" and
        // "op7.x-1" gives "x-1".
        return id.Split('.')[1];
    }

    /// <summary>The tile paths for one business layer or a composite of parts.</summary>
    public static SMapTilesPlace Tiles(params string[] tiles)
    {
        ArgumentNullException.ThrowIfNull(tiles);

        // One argument holding commas is read as a list, so Tiles("b1.stops,roads") gives two
        // items; entries are trimmed only in the loop below.
        List<string> items = tiles.Length == 1 && tiles[0] != null && tiles[0].Contains(',')
            ? tiles[0].Split(',').ToList()
            : tiles.ToList();
        int max = Int("composite", "maxParts");
        // Counts before any part is checked, so five valid parts still fail on the limit of 4.
        if (items.Count == 0 || items.Count > max) throw Error($"a composite has 1–{max} parts");

        string prefix = Str("composite", "layerPrefix");
        List<string> layerIds = new(), parts = new();
        foreach (var entry in items)
        {
            // Catches null and the empty entry that "a,,b" splits into.
            if (string.IsNullOrEmpty(entry)) throw Error("a tile part is a string");
            string part = entry.Trim();
            // Bare ids and prefixed ids end up in one form: "b1.stops" becomes "layer:b1.stops".
            if (IsLayerId(part)) part = prefix + part;

            if (part.StartsWith(prefix, StringComparison.Ordinal))
            {
                var id = part[prefix.Length..];
                // The part pattern alone would take "layer:" followed by anything, so the id after
                // the prefix is checked again here.
                if (!IsLayerId(id)) throw Error($"\"{id}\" is not a business layer id");
                layerIds.Add(id);
                parts.Add(part);
            }
            else
            {
                if (!PartPattern.Value.IsMatch(part))
                    throw Error($"unknown tile part \"{part}\"");
                // A lone part must be a business layer id; this is what guarantees layerIds[0]
                // exists in the one-part branch.
                if (items.Count == 1)
                    throw Error($"\"{part}\" is not a business layer id; a composite has at least two parts");
                parts.Add(part);
            }
        }

        var s = Contract["services"]!;
        // Example: Tiles("b1.stops") gives "/v1/tiles/layer/b1.stops/{z}/{x}/{y}" and its TileJSON
        // path; the {z}/{x}/{y} placeholders stay in place.
        if (parts.Count == 1)
        {
            var id = layerIds[0];
            return new(s["layerTiles"]!.GetValue<string>().Replace("{id}", id, StringComparison.Ordinal),
                s["layerTileJson"]!.GetValue<string>().Replace("{id}", id, StringComparison.Ordinal),
                layerIds);
        }

        // Example: Tiles("b1.stops", "roads") gives "/v1/tiles/layer:b1.stops,roads/{z}/{x}/{y}",
        // with layerIds holding only "b1.stops".
        string joined = string.Join(",", parts);
        return new(s["compositeTiles"]!.GetValue<string>().Replace("{parts}", joined, StringComparison.Ordinal),
            s["compositeTileJson"]!.GetValue<string>().Replace("{parts}", joined, StringComparison.Ordinal),
            layerIds);
    }

    /// <summary>
    /// The geometry a layer is drawn as. A composite has no one answer to that,
    /// so it says which.
    /// </summary>
    public static string DrawKind(string kind, string? id = null)
    {
        JsonObject kinds = (JsonObject)Contract["kinds"]!;

        // With no kind, it is taken from the id's layer part through the kinds map, so id
        // "b1.stops.5" gives "points"; a null id or an unmapped layer part throws.
        if (string.IsNullOrEmpty(kind))
        {
            string? from = IsLayerId(id!) ? SourceLayer(id!) : null;
            if (from != null && kinds[from] is JsonValue v) return v.GetValue<string>();
            throw Error("a tile layer needs kind (points, lines or polygons)");
        }

        // A draw kind passes through as it is, and a layer kind maps to its geometry, e.g. "zones"
        // gives "polygons".
        if (((JsonArray)Contract["drawKinds"]!).Any(n => n!.GetValue<string>() == kind)) return kind;
        if (kinds.TryGetPropertyValue(kind, out var vv) && vv != null) return vv.GetValue<string>();

        throw Error($"unknown kind \"{kind}\" (points, lines, polygons or a layer kind)");
    }

    /// <summary>Which encoding to ask a tile path for.</summary>
    public static string Encoding(string? option, bool engineReadsMlt)
    {
        // Null means "mvt". "mlt" and "auto" give "mlt" only when the engine reads it, so ("auto",
        // false) gives "mvt"; an unknown option throws whatever the engine reads.
        string o = option ?? Str("defaultEncoding");
        if (!((JsonArray)Contract["encodings"]!).Any(n => n!.GetValue<string>() == o))
            throw Error("tileEncoding is mvt, mlt or auto");
        return o != "mvt" && engineReadsMlt ? "mlt" : "mvt";
    }

    /// <summary>The URL a path and an encoding make.</summary>
    public static string TileUrl(string baseUrl, string path, string encoding)
    {
        // Paths begin with '/', so trailing slashes come off the base. For "mlt" the query key is
        // added with '?' or '&' depending on whether the URL already has a query.
        string url = baseUrl.TrimEnd('/') + path;
        return encoding != "mlt" ? url : url + (url.Contains('?') ? "&" : "?") + Str("encodingQuery") + "=mlt";
    }

    /// <summary>The business layers a region draws offline.</summary>
    public static IReadOnlyList<string> OfflineLayers(IEnumerable<string>? layers)
    {
        // Null gives an empty list. Duplicates are dropped with first-seen order kept, and the
        // limit of 8 counts distinct ids only; a null or invalid entry throws.
        List<string> ids = new();
        if (layers == null) return ids;
        foreach (var id in layers)
        {
            if (!IsLayerId(id)) throw Error($"\"{id}\" is not a business layer id");
            if (!ids.Contains(id)) ids.Add(id);
        }
        int max = Int("offlineLayers", "max");
        if (ids.Count > max) throw Error($"a region holds at most {max} business layers");
        return ids;
    }

    /// <summary>How often, in seconds, a layer's tiles are refreshed.</summary>
    public static int RefreshSeconds(string id)
    {
        // Anything that is not an id gets "" and so the slow rate. The match is by prefix, so
        // "b1.stops_late" refreshes every 10 seconds and "b1.regions" every 60.
        var kind = IsLayerId(id) ? id.Split('.')[1] : "";
        var refresh = (JsonObject)Contract["refresh"]!;
        return ((JsonArray)refresh["fastKinds"]!).Any(k => kind.StartsWith(k!.GetValue<string>(), StringComparison.Ordinal))
            ? refresh["fastSeconds"]!.GetValue<int>()
            : refresh["seconds"]!.GetValue<int>();
    }

    /// <summary>
    /// The query an offline download asks with: its business layers, and the
    /// version and style hash a patch starts from.
    /// </summary>
    public static string OfflineQuery(string query, IEnumerable<string>? layers, string? from, string? styleHash = null)
    {
        // The caller's query is extended with '&'. Ids go in raw, since their pattern allows only
        // letters, digits, '.', '_' and '-'; from and the style hash are percent-encoded. Example:
        // ("bbox=1", ["b1.stops"], "v 2") gives "bbox=1&layers=b1.stops&from=v%202".
        string q = query;
        var ids = OfflineLayers(layers);
        if (ids.Count > 0) q += "&" + Str("offlineLayers", "query") + "=" + string.Join(",", ids);
        if (!string.IsNullOrEmpty(from))
        {
            q += "&" + Str("patch", "fromQuery") + "=" + EncodeComponent(from);
            // The style hash is sent only alongside a from version and is otherwise ignored.
            if (!string.IsNullOrEmpty(styleHash))
                q += "&" + Str("patch", "styleHashQuery") + "=" + EncodeComponent(styleHash);
        }
        return q;
    }

    // ---- raster, sprites -------------------------------------------

    /// <summary>The two URLs a raster-source id reads through.</summary>
    public static (string tileJson, string tiles) RasterSource(string id)
    {
        // Takes either an "rs_" id of up to 61 more characters or a lowercase slug of up to 64;
        // null throws like any mismatch.
        if (id == null || !RasterPattern.Value.IsMatch(id))
            throw Error($"\"{id}\" is not a raster source id");
        return (Str("services", "rasterSourceTileJson").Replace("{id}", id, StringComparison.Ordinal),
                Str("services", "rasterSourceTiles").Replace("{id}", id, StringComparison.Ordinal));
    }

    /// <summary>The sprite set url.</summary>
    public static string IconSet(string? set = null)
    {
        string s = set ?? Str("icons", "platformSet");
        // Null means the platform set; anything else must be exactly "platform" or
        // "custom:<name>". "custom:abc" gives "/v1/sprites/icons/custom:abc", with the colon left
        // as it is.
        if (s != Str("icons", "platformSet") && !CustomSet.IsMatch(s))
            throw Error($"an icon set is {Str("icons", "platformSet")} or {Str("icons", "customSet")}<style id>");
        return Str("services", "iconSet").Replace("{set}", s, StringComparison.Ordinal);
    }

    /// <summary>Rewrites the region's sprite paths in a style to their offline file names.</summary>
    public static string OfflineSprites(string text)
    {
        var (from, to) = (Str("icons", "offlineFile", "from"), Str("icons", "offlineFile", "to"));
        // Only inside matched sprite paths does ':' become '-':
        // "{{REGION_DIR}}/sprites/custom:abc" becomes ".../sprites/custom-abc", and the rest of
        // the style is left untouched.
        return RegionSprite.Replace(text, m => m.Value.Replace(from, to, StringComparison.Ordinal));
    }

    internal static string EncodeComponent(string s)
    {
        // Percent-encodes UTF-8 bytes the way JavaScript's encodeURIComponent does.
        var sb = new System.Text.StringBuilder();
        // Works on UTF-8 bytes, so "é" becomes "%C3%A9" and a space "%20"; every byte of 128 or
        // more is escaped.
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s))
        {
            char c = (char)b;
            if (b < 128 && (char.IsAsciiLetterOrDigit(c) || "-_.!~*'()".Contains(c))) sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    // ---- patch -----------------------------------------------------

    /// <summary>
    /// A downloaded patch, read from its manifest and the names its archive
    /// holds. The manifest and the tile archive it names must both be there.
    /// </summary>
    public static SMapPatchInfo PatchParts(string manifestJson, IEnumerable<string> names)
    {
        // Names are materialized once because they are searched three times; a missing manifest
        // fails before any parsing.
        var names_ = names.ToList();
        string manifestName = Str("patch", "manifest");
        if (!names_.Contains(manifestName))
            throw new SMapException(SMapErrorKind.Format, $"the patch has no {manifestName}");
        SMapPatchInfo patch;
        try
        {
            // JSON that is not an object, such as an array or "null", is refused here. Malformed
            // JSON and any validation ArgumentException both come out as a Format SMapException
            // that keeps its message and cause.
            patch = PatchManifest((JsonNode.Parse(manifestJson) as JsonObject)
                ?? throw Error("not a region patch"), names_);
        }
        catch (Exception e) when (e is ArgumentException or System.Text.Json.JsonException)
        {
            throw new SMapException(SMapErrorKind.Format, e.Message, inner: e);
        }
        // Checked after the manifest because the archive name comes from it, falling back to
        // "patch.pmtiles".
        if (!names_.Contains(patch.Archive))
            throw new SMapException(SMapErrorKind.Format, $"the patch has no {patch.Archive}");
        return patch;
    }

    /// <summary>Reads a manifest's own words, and rules out its paths.</summary>
    public static SMapPatchInfo PatchManifest(JsonObject manifest, IEnumerable<string> names)
    {
        var p = (JsonObject)Contract["patch"]!;
        // This local Str hides the class one and reads single keys under "patch".
        string Str(string k) => p[k]!.GetValue<string>();

        // kind may be absent, but when present it must be the string "patch"; a null or a number
        // is refused.
        if (manifest.TryGetPropertyValue("kind", out var k2) && !(k2 is JsonValue v && v.TryGetValue<string>(out var s) && s == Str("kind")))
            throw Error("not a region patch");

        // A non-empty string under archive_file wins over the default. Any '/' and the name ".."
        // are refused, so the archive is one plain name.
        string archive = manifest[Str("archiveKey")] is JsonValue av && av.TryGetValue<string>(out var a) && a.Length > 0 ? a : Str("archive");
        if (archive.Contains('/') || archive == "..")
            throw Error("the patch names a bad archive");

        var rules = ((JsonArray)p["replaces"]!).Select(n => n!.GetValue<string>()).ToList();
        // Keeps names equal to "style.json" or starting with "sprites/", "fonts/" or "layers/",
        // never the archive itself, sorted ordinally so the result ignores the order of the input
        // names.
        var own = names.Where(n => n != archive && rules.Any(r => r.EndsWith('/') ? n.StartsWith(r, StringComparison.Ordinal) : n == r))
            .OrderBy(n => n, StringComparer.Ordinal).ToList();

        // Versions and style fields go through FieldString, so a numeric version 7 comes back as
        // "7".
        return new(manifest, FieldString(manifest[Str("fromKey")]), FieldString(manifest[Str("toKey")]),
            Ranges(manifest[Str("removedKey")]), own, FieldString(manifest[Str("styleHashKey")]), FieldString(manifest[Str("styleFileKey")]), archive);
    }

    /// <summary>
    /// A region's manifest after a patch: the patch's version kept under
    /// <c>archive_version</c>, its style hash if it has one, and the new tile
    /// count.
    /// </summary>
    public static JsonObject PatchedManifest(JsonObject manifest, JsonObject patch, long tiles)
    {
        var patchKeys = (JsonObject)Contract["patch"]!;
        // Works on a clone, so the caller's manifest is not changed.
        var next = (JsonObject)manifest.DeepClone();

        // If the patch has no target version, archive_version is written as JSON null rather than
        // removed.
        next[patchKeys["regionVersion"]!.GetValue<string>()] = patch[patchKeys["toKey"]!.GetValue<string>()]?.DeepClone();
        var hash = patch[patchKeys["styleHashKey"]!.GetValue<string>()];
        // A missing or null hash in the patch leaves the region's existing style hash in place.
        if (hash != null) next[patchKeys["regionStyleHash"]!.GetValue<string>()] = hash.DeepClone();
        next["tiles"] = (long)tiles;
        return next;
    }

    /// <summary>
    /// A manifest field as text: a string as it stands, any other value as its
    /// JSON, and a missing or null one as null.
    /// </summary>
    internal static string? FieldString(JsonNode? n) => n is JsonValue { } v && v.TryGetValue<string>(out var s) ? s
        : n == null ? null
        : n.ToJsonString();

    /// <summary>The removed runs of tile ids, in order of their first id.</summary>
    public static IReadOnlyList<(ulong first, ulong count)> Ranges(JsonNode? raw)
    {
        // A missing removed field means no runs; any other non-array value throws.
        if (raw == null) return Array.Empty<(ulong, ulong)>();
        if (raw is not JsonArray rows) throw Error("removed is a list of [first id, count]");

        var parsed = new List<(ulong first, ulong count)>();
        foreach (var row in rows)
        {
            // Each row must be two whole, non-negative numbers with a count of at least 1, so [5,
            // 0] and [1.5, 2] both throw.
            if (row is not JsonArray { Count: 2 } e || Whole(e[0]) is not { } f || Whole(e[1]) is not { } c || c < 1)
                throw Error("removed is a list of [first id, count]");
            parsed.Add((f, c));
        }

        // Sorts by first id, with input position breaking ties. Runs are not merged:
        // [[10,2],[3,1]] gives (3,1),(10,2).
        return parsed.Select((r, i) => (r, i)).OrderBy(x => x.r.first).ThenBy(x => x.i).Select(x => x.r).ToList();
    }

    // A number only counts when it is a whole one.
    private static ulong? Whole(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        // Reads an integer directly first; otherwise a double counts when it is whole,
        // non-negative and below 2^64, so 1e3 gives 1000 and -1 gives null.
        if (v.TryGetValue<ulong>(out var u)) return u;
        if (v.TryGetValue<double>(out var d) && d >= 0 && Math.Floor(d) == d && d < 18446744073709551616.0) return (ulong)d;
        return null;
    }

    /// <summary>
    /// Binary search over runs in order of first id, as Ranges returns them. With runs
    /// (3,1),(10,2), id 11 tests index 0 (11 ≥ 4, go right), then index 1 (10 ≤ 11 &lt; 12), so
    /// true; id 12 is false, and an empty list is always false.
    /// </summary>
    internal static bool InRanges(IReadOnlyList<(ulong first, ulong count)> ranges, ulong id)
    {
        int lo = 0, hi = ranges.Count - 1;
        while (lo <= hi)
        {
            int m = (lo + hi) >> 1;
            var r = ranges[m];
            if (id < r.first) hi = m - 1;
            else if (id >= r.first + r.count) lo = m + 1;
            else return true;
        }
        return false;
    }

    /// <summary>
    /// Removed holds the sorted runs and Replaces the sorted names the patch overwrites; Archive is
    /// non-empty and has no '/'.
    /// </summary>
    public sealed record SMapPatchInfo(JsonObject Manifest, string? From, string? To,
        IReadOnlyList<(ulong first, ulong count)> Removed, IReadOnlyList<string> Replaces,
        string? StyleHash, string? StyleFile, string Archive);
}
