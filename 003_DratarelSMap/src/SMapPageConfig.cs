/*
 * Builds the JSON configuration and interop commands that a web page's map script receives, and
 * keeps a log of calls that create or change page-side objects. SMapPageConfig turns its
 * properties into a JsonObject and wraps it in a script that assigns window.__smapConfig.
 * SMapInteropCommands builds "call" command objects, deep-cloning argument nodes, and encodes byte
 * arrays as single-key "$bytes" objects. SMapCallLog collects Entry records: a newer making or
 * replacing call drops older entries for the same owner, and removals either prune entries or
 * append removeLayer or removeSource entries. Each Entry can rebuild its command.
 */
namespace Dratarel.SMap;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

/// <summary>The complete web-page configuration Browser injects (v1.1.2 §9).</summary>
internal sealed record SMapPageConfig
{
    internal required Uri Node { get; init; }

    internal SMapStyle Style { get; init; }

    internal string? StyleName { get; init; }

    internal required string Language { get; init; }

    internal string? Token { get; init; }

    internal bool GetToken { get; init; }

    internal string? ApiKey { get; init; }

    internal required IReadOnlyDictionary<string, string> Headers { get; init; }

    internal required IReadOnlyList<string> NodeHosts { get; init; }

    internal SMapLatLng? Center { get; init; }

    internal double? Zoom { get; init; }

    internal double Bearing { get; init; }

    internal double Pitch { get; init; }

    internal JsonObject? Tools { get; init; }

    internal bool CooperativeGestures { get; init; }

    /// <summary>
    /// Defaults to true, and ToJson writes the key only when it is false, so the default leaves the
    /// key out.
    /// </summary>
    internal bool UnavailableNotice { get; init; } = true;

    /// <summary>The configuration object the v6 draw helper serializes.</summary>
    internal JsonObject ToJson()
    {
        var headers = new JsonObject();
        // Headers are sorted ordinally so the output does not depend on dictionary order; keys "b"
        // and "A" come out as "A" then "b".
        foreach (var (key, value) in Headers.OrderBy(h => h.Key, StringComparer.Ordinal))
        {
            headers[key] = value;
        }

        var nodeHosts = new JsonArray();
        foreach (var host in NodeHosts)
        {
            nodeHosts.Add(host);
        }

        // The style name falls back to SMapStyles.Name(Style) only when StyleName is null; an
        // empty StyleName is written as is.
        var json = new JsonObject
        {
            ["node"] = SMapNodeSelector.Trim(Node),
            ["style"] = StyleName ?? SMapStyles.Name(Style),
            ["language"] = Language,
            ["getToken"] = GetToken,
            ["headers"] = headers,
            ["nodeHosts"] = nodeHosts,
            ["bearing"] = Bearing,
            ["pitch"] = Pitch,
        };

        // Token and apiKey are left out when null or empty, while getToken, bearing and pitch are
        // always written.
        if (!string.IsNullOrEmpty(Token))
        {
            json["token"] = Token;
        }

        if (!string.IsNullOrEmpty(ApiKey))
        {
            json["apiKey"] = ApiKey;
        }

        if (Center is { } center)
        {
            json["center"] = new JsonObject { ["lat"] = center.Lat, ["lng"] = center.Lng };
        }

        if (Zoom is { } zoom)
        {
            json["zoom"] = zoom;
        }

        if (Tools is not null)
        {
            // The tree is cloned because a JsonNode can have only one parent; attaching Tools
            // directly would fail if it already belongs to another object.
            json["tools"] = Tools.DeepClone();
        }

        if (CooperativeGestures)
        {
            json["cooperativeGestures"] = true;
        }

        if (!UnavailableNotice)
        {
            json["unavailableNotice"] = false;
        }

        return json;
    }

    /// <summary>
    /// The page rebuilds the configuration by parsing the literal that SMapCommands.Literal makes
    /// from ToJson.
    /// </summary>
    internal string Script() => "window.__smapConfig = JSON.parse(" + SMapCommands.Literal(ToJson()) + ");";
}

/// <summary>The interop commands §20 sends through window.__smap.</summary>
internal static class SMapInteropCommands
{
    internal static JsonObject Call(string method, JsonArray args, int? id = null, int? tapIndex = null, string? tapId = null)
    {
        var command = new JsonObject
        {
            ["cmd"] = "call",
            ["method"] = method,
            ["args"] = args.DeepClone(),
        };

        // The id and tap keys are written only when given; the tap id may be null even when an
        // index is set.
        if (id is { } taskId)
        {
            command["id"] = taskId;
        }

        if (tapIndex is { } index)
        {
            command["tap"] = new JsonObject { ["index"] = index, ["id"] = tapId };
        }

        return command;
    }

    internal static JsonObject Bytes(byte[] bytes) => new() { ["$bytes"] = Convert.ToBase64String(bytes) };

    internal static byte[]? ReadBytes(JsonNode? node)
    {
        // Only an object with exactly one key, "$bytes", holding a string is decoded; anything
        // else yields null. A string that is not valid base64 makes FromBase64String throw.
        if (node is JsonObject { Count: 1 } obj && obj["$bytes"] is JsonValue value && value.TryGetValue<string>(out var encoded))
        {
            return Convert.FromBase64String(encoded);
        }

        return null;
    }

    internal static JsonArray Args(params JsonNode?[] args)
    {
        var array = new JsonArray();
        foreach (var arg in args)
        {
            // Null arguments stay as null elements, and the others are cloned so the caller's
            // nodes keep their own parents.
            array.Add(arg?.DeepClone());
        }

        return array;
    }
}

/// <summary>The current page's auditable record of calls that create or change WebView-owned objects.</summary>
internal sealed class SMapCallLog
{
    /// <summary>
    /// For these methods the entry's Owner is the id of the layer the call creates.
    /// </summary>
    private static readonly HashSet<string> Makers = new(StringComparer.Ordinal)
    {
        "addStyleLayer", "addRasterLayer", "addWmsLayer", "addWmtsLayer", "addVectorTiles", "addArcGisLayer",
    };

    /// <summary>
    /// For these methods a newer call with the same owner supersedes the older one.
    /// </summary>
    private static readonly HashSet<string> Replacing = new(StringComparer.Ordinal) { "setBasemap", "setVisible", "setData" };

    private readonly List<Entry> entries = [];

    internal IReadOnlyList<Entry> Entries => entries;

    /// <summary>
    /// A layer counts as present if some entry made it and no removeLayer entry for it comes after
    /// the latest entry that made it.
    /// </summary>
    internal bool Has(string layerId) => entries.Any(e => Made(e, layerId)) && !RemovedAfterMade(layerId);

    private static bool Made(Entry e, string id)
    {
        if (Makers.Contains(e.Method))
        {
            return e.Owner == id;
        }

        if (e.Method == "addData")
        {
            // An addData owner "roads" makes "roads", "roads:lines" and "roads:areas".
            return GroupOf(e.Owner, id);
        }

        // loadLayers makes every layer whose id or group matches in the first argument's layers
        // array.
        if (e.Method is "loadLayers" && e.Args.Count > 0 && e.Args[0]?["layers"] is JsonArray layers)
        {
            return layers.Any(l => l is JsonObject lo && (Text(lo["id"]) == id || Text(lo["group"]) == id));
        }

        return false;
    }

    internal void Add(Entry e)
    {
        if (Replacing.Contains(e.Method))
        {
            entries.RemoveAll(x => x.Method == e.Method && x.Owner == e.Owner);
        }

        if (Makers.Contains(e.Method) || e.Method == "addData")
        {
            // Remaking an owner drops its earlier entries except addSource ones, and addData also
            // drops those owned by its ":lines" and ":areas" ids.
            entries.RemoveAll(x => x.Method != "addSource"
                && (x.Owner == e.Owner || (e.Method == "addData" && (x.Owner == e.Owner + ":lines" || x.Owner == e.Owner + ":areas"))));
        }

        entries.Add(e);
    }

    internal void RemoveLayer(string id)
    {
        // A layer made by addData or by a maker is dropped with its entries and no removeLayer
        // entry, since nothing it made is left.
        if (entries.Any(e => e.Method == "addData" && e.Owner == id))
        {
            entries.RemoveAll(e => e.Owner == id || e.Owner == id + ":lines" || e.Owner == id + ":areas");
            return;
        }

        if (entries.Any(e => Makers.Contains(e.Method) && e.Owner == id))
        {
            entries.RemoveAll(e => e.Owner == id);
            return;
        }

        // An id that is not a present layer but owns source entries is treated as a source.
        if (!Has(id) && entries.Any(e => e.Owner == "source:" + id))
        {
            RemoveSource(id);
            return;
        }

        // Otherwise the layer's non-making entries are dropped, and a removeLayer entry is added
        // to remove it.
        entries.RemoveAll(e => e.Owner == id && !Made(e, id));
        entries.Add(new Entry("removeLayer", SMapInteropCommands.Args(id), id));
    }

    internal void RemoveSource(string id)
    {
        var owner = "source:" + id;
        // Readers are the owners of addStyleLayer entries whose first argument names this source;
        // their entries go with the source.
        var readers = entries
            .Where(e => e.Method == "addStyleLayer" && e.Args.Count > 0 && e.Args[0] is JsonObject so && so["source"] is JsonValue s && s.TryGetValue<string>(out var name) && name == id)
            .Select(e => e.Owner)
            .ToHashSet(StringComparer.Ordinal);
        // When the source has no entries of its own, it was not created through the log, so a
        // removeSource entry is kept to remove it on replay.
        var made = entries.Any(e => e.Owner == owner);
        entries.RemoveAll(e => e.Owner == owner || (e.Owner is not null && readers.Contains(e.Owner)));
        if (!made)
        {
            entries.Add(new Entry("removeSource", SMapInteropCommands.Args(id), owner));
        }
    }

    /// <summary>The basemap options of the page's last setBasemap call (null if none).</summary>
    internal JsonObject? Basemap => entries.LastOrDefault(e => e.Method == "setBasemap")?.Args.FirstOrDefault() as JsonObject;

    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

    private static bool GroupOf(string? group, string id)
        => group is not null && (id == group || id == group + ":lines" || id == group + ":areas");

    private bool RemovedAfterMade(string id)
    {
        // Scanning from the end, whichever comes first decides: a removeLayer means removed, and a
        // making entry means present.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            if (e.Method == "removeLayer" && e.Owner == id)
            {
                return true;
            }

            if (Made(e, id))
            {
                return false;
            }
        }

        return false;
    }

    internal sealed record Entry(string Method, JsonArray Args, string? Owner, int? TapIndex = null, string? TapId = null)
    {
        /// <summary>
        /// Rebuilds the call command, adding the task id if one is given.
        /// </summary>
        internal JsonObject Command(int? id = null) => SMapInteropCommands.Call(Method, Args, id, TapIndex, TapId);
    }
}
