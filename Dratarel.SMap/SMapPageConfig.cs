/*
 * Describes the map page's start-up settings as an immutable record and turns them into a JSON
 * object, then into a script that assigns it to a page global. Optional settings are written only
 * when set, so the page sees a missing key rather than null. The interop helpers build method-call
 * commands, wrap byte arrays as single-key base64 envelopes and read them back. Every
 * caller-supplied JsonNode is deep-cloned before it is attached, because a node can have only one
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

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
    /// Defaults to true, and only the false case is written to the JSON, so the page's own default
    /// applies unless the notice is turned off.
    /// </summary>
    internal bool UnavailableNotice { get; init; } = true;

    // Null leaves the renderer unset in the page configuration.
    internal string? Renderer { get; init; }

    // Null leaves the indoor setting out of the page configuration.
    internal string? Indoor { get; init; }

    internal string? IndoorUrl { get; init; }

    internal JsonNode? RoadAttributes { get; init; }

    // Null leaves the traffic options out of the page configuration.
    internal JsonObject? Traffic { get; init; }

    internal string? TileEncoding { get; init; }

    internal JsonObject ToJson()
    {
        var headers = new JsonObject();
        // Ordinal sorting makes the headers object the same for the same input, whatever order the
        // dictionary enumerates in; uppercase sorts first, so "X-Id" comes before "accept".
        foreach (var (name, value) in System.Linq.Enumerable.OrderBy(Headers, static h => h.Key, StringComparer.Ordinal))
        {
            headers[name] = value;
        }

        var hosts = new JsonArray();
        foreach (var host in NodeHosts)
        {
            hosts.Add(host);
        }

        // StyleName, when set, wins over the name derived from the Style value.
        var result = new JsonObject
        {
            ["node"] = SMapNodeSelector.Trim(Node),
            ["style"] = StyleName ?? SMapStyles.Name(Style),
            ["language"] = Language,
            ["getToken"] = GetToken,
            ["headers"] = headers,
            ["nodeHosts"] = hosts,
            ["bearing"] = Bearing,
            ["pitch"] = Pitch
        };

        // An empty token is treated like null and leaves the key out.
        if (!string.IsNullOrEmpty(Token))
        {
            result["token"] = Token;
        }

        if (!string.IsNullOrEmpty(ApiKey))
        {
            result["apiKey"] = ApiKey;
        }

        if (Center is { } center)
        {
            result["center"] = new JsonObject { ["lat"] = center.Lat, ["lng"] = center.Lng };
        }

        if (Zoom is { } zoom)
        {
            result["zoom"] = zoom;
        }

        if (Tools is not null)
        {
            // Cloning keeps the record's own Tools node free of a parent, so ToJson can run more
            // than once without the attach throwing.
            result["tools"] = Tools.DeepClone();
        }

        if (CooperativeGestures)
        {
            result["cooperativeGestures"] = true;
        }

        if (!UnavailableNotice)
        {
            result["unavailableNotice"] = false;
        }

        if (Renderer is not null)
        {
            result["renderer"] = Renderer;
        }

        if (Indoor is not null)
        {
            result["indoor"] = Indoor;
        }

        if (IndoorUrl is not null)
        {
            result["indoorUrl"] = IndoorUrl;
        }

        if (RoadAttributes is not null)
        {
            result["roadAttributes"] = RoadAttributes.DeepClone();
        }

        if (Traffic is not null)
        {
            result["traffic"] = Traffic.DeepClone();
        }

        if (TileEncoding is not null)
        {
            result["tileEncoding"] = TileEncoding;
        }

        return result;
    }

    /// <summary>
    /// The JSON is embedded as a literal and parsed at run time, so the page global holds a plain
    /// object.
    /// </summary>
    internal string Script() => "window.__smapConfig = JSON.parse(" + SMapCommands.Literal(ToJson()) + ");";
}

internal static class SMapInteropCommands
{
    internal static JsonObject Call(
        string method,
        JsonArray args,
        int? id = null,
        int? tapIndex = null,
        string? tapId = null)
    {
        var command = new JsonObject
        {
            ["cmd"] = "call",
            ["method"] = method,
            ["args"] = args.DeepClone()
        };
        // The id is only written when given, so commands without one carry no id key.
        if (id is { } identifier)
        {
            command["id"] = identifier;
        }

        if (tapIndex is { } tap)
        {
            // A null tapId is still written, as JSON null, whenever a tap index is given.
            command["tap"] = new JsonObject { ["index"] = tap, ["id"] = tapId };
        }

        return command;
    }

    /// <summary>
    /// Bytes travel as one "$bytes" key holding base64 text, and ReadBytes reverses this.
    /// </summary>
    internal static JsonObject Bytes(byte[] bytes) => new()
    {
        ["$bytes"] = Convert.ToBase64String(bytes)
    };

    internal static byte[]? ReadBytes(JsonNode? node)
    {
        // Anything other than an object with exactly the single "$bytes" string key yields null;
        // malformed base64 still throws FormatException.
        if (node is not JsonObject envelope ||
            envelope.Count != 1 ||
            envelope["$bytes"] is not JsonValue value ||
            !value.TryGetValue<string>(out var encoded))
        {
            return null;
        }
        return Convert.FromBase64String(encoded);
    }

    internal static JsonArray Args(params JsonNode?[] args)
    {
        var result = new JsonArray();
        foreach (var arg in args)
        {
            // Null arguments stay JSON null, and other nodes are cloned so the caller's nodes keep
            // their own parents.
            result.Add(arg?.DeepClone());
        }
        return result;
    }
}
