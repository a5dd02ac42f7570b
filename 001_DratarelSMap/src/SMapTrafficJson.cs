/*
 * Converts traffic settings into page JSON and reads back what the page reports. Config takes
 * overrides for shown and groups so that SMapTrafficMemory can pass in remembered values. Set and
 * FeatureCommand build commands. State, Change, Click and Feature read page messages loosely.
 * Every feature id is limited to the whole numbers the page can hold exactly.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// How <see cref="SMapTrafficOptions"/> and its commands become JSON for the page.
/// Not part of the public API.
/// </summary>
internal static class SMapTrafficJson
{
    // The largest whole number the page holds exactly, 2^53 - 1.
    internal const long MaxId = 9007199254740991;

    // shown and groups, when given, stand in for what the options say.
    internal static JsonObject? Config(SMapTrafficOptions? o, bool? shown = null,
        IReadOnlyList<string>? groups = null)
    {
        // Without a token source there is no traffic config. Otherwise an object is always
        // returned, even an empty one.
        if (o?.GetToken is null) return null;
        var config = new JsonObject();
        // An explicit false overrides an options value of true, and shown is written only when the
        // result is true.
        if (shown ?? o.Shown) config["shown"] = true;
        if ((groups ?? o.Groups) is { } chosen) config["groups"] = Strings(SMapTrafficGroups.Normalize(chosen));
        if (o.Position is { } position)
        {
            // Only the top corners are allowed; either bottom position throws.
            if (position is SMapToolPosition.BottomStart or SMapToolPosition.BottomEnd)
                throw new ArgumentException("sMap: the traffic button sits in a corner", nameof(o));
            config["position"] = SMapToolRegistry.WebCorner(position);
        }

        if (!o.Control) config["control"] = false;
        if (!o.Info) config["info"] = false;
        return config;
    }

    // null leaves a setting the page already has.
    internal static JsonObject Set(bool? shown, IEnumerable<string>? groups, bool? open)
    {
        var command = new JsonObject { ["cmd"] = "setTraffic" };
        if (shown is { } s) command["shown"] = s;
        if (groups is not null) command["groups"] = Strings(SMapTrafficGroups.Normalize(groups));
        if (open is { } o) command["open"] = o;
        return command;
    }

    internal static JsonObject FeatureCommand(long id)
    {
        // The id is checked before any command is built; for example, 2^53 = 9007199254740992
        // throws.
        if (id < 0 || id > MaxId)
            throw new ArgumentOutOfRangeException(nameof(id), id, "sMap: a traffic feature's id is a whole number up to 2^53 - 1");
        return new JsonObject { ["cmd"] = "trafficFeature", ["id"] = id };
    }

    internal static SMapTrafficState? State(JsonNode? n)
    {
        // A message that is not an object means there is no state.
        if (n is not JsonObject obj) return null;
        return new SMapTrafficState(
            obj["available"] is JsonValue a && (a.GetValueKind() == System.Text.Json.JsonValueKind.True
                || a.GetValueKind() == System.Text.Json.JsonValueKind.False) ? a.GetValue<bool>() : null,
            Bool(obj["shown"]),
            GroupsOf(obj["groups"]),
            Bool(obj["open"]));
    }

    internal static SMapTrafficEventArgs Change(JsonObject m) =>
        new(Bool(m["shown"]), GroupsOf(m["groups"]), Bool(m["open"]));

    // A click whose id does not read as one is dropped rather than reported under a wrong id.
    internal static SMapTrafficClickEventArgs? Click(JsonObject m) =>
        IdOf(m["id"]) is not { } id ? null : new SMapTrafficClickEventArgs(
            id,
            Text(m["group"]) ?? "",
            Coordinate(m["lngLat"], 0), Coordinate(m["lngLat"], 1),
            Coordinate(m["point"], 0), Coordinate(m["point"], 1));

    internal static SMapTrafficFeature Feature(JsonNode? n, long asked)
    {
        // Any reply that is not an object throws.
        if (n is not JsonObject m) throw new SMapException(SMapErrorKind.MapNotReady,
            "the traffic feature's details could not be read");
        var source = m["source"] as JsonObject;
        // If the reply's id cannot be read, the requested id is used. Text returns null here, so
        // only group and the source fields fall back to "".
        return new SMapTrafficFeature(
            IdOf(m["id"]) ?? asked,
            Text(m["feed"]),
            Text(m["group"]) ?? "",
            Text(m["subtype"]),
            Text(m["title"]),
            Text(m["description"]),
            Text(m["image"]),
            Text(m["media"]),
            source is null ? null : new SMapTrafficSource(Text(source["code"]) ?? "", Text(source["name"]) ?? ""),
            Text(m["attribution"]));
    }

    /// <summary>
    /// Parses the raw JSON text as decimal, so exponent forms such as 1.0e2 give 100 and large ids
    /// are not rounded through a double. Fractions (3.5), negatives and values above MaxId give
    /// null.
    /// </summary>
    private static long? IdOf(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
        && decimal.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
        && d >= 0 && d <= MaxId && d == decimal.Truncate(d) ? (long)d : null;

    /// <summary>
    /// Unlike the road-attribute Text, a missing value gives null, not "".
    /// </summary>
    private static string? Text(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)v : null;

    private static bool Bool(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    private static IReadOnlyList<string> GroupsOf(JsonNode? n) =>
        SMapTrafficGroups.Normalize((n as JsonArray ?? [])
            .Select(x => x is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? (string?)v : null).OfType<string>());

    private static JsonArray Strings(IEnumerable<string> list)
    {
        var array = new JsonArray();
        foreach (var s in list) array.Add(s);
        return array;
    }

    /// <summary>
    /// A missing entry or a non-number gives null.
    /// </summary>
    internal static double? Coordinate(JsonNode? n, int i) =>
        n is JsonArray a && a.Count > i && a[i] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? v.GetValue<double>() : null;
}
