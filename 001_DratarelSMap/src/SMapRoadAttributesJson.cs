/*
 * Converts road-attribute settings into page JSON and reads back what the page reports. Config
 * builds the startup setting, which is null, false or an object. Set builds a setRoadAttributes
 * command that carries only the fields given. State, Change and Click read page messages loosely:
 * a missing or wrong-typed value becomes false, "" or null and does not throw.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// How <see cref="SMapRoadAttributesOptions"/> and its commands become JSON for the page.
/// Not part of the public API.
/// </summary>
internal static class SMapRoadAttributesJson
{
    internal static JsonNode? Config(SMapRoadAttributesOptions? o)
    {
        // No options sends nothing. Disabled sends a literal false, which the page receives as
        // something other than an absent setting.
        if (o is null) return null;
        if (!o.Enabled) return JsonValue.Create(false);
        var config = new JsonObject();
        if (o.Groups is not null)
            config["groups"] = Strings(SMapRoadAttributeGroups.Normalize(o.Groups));
        if (o.Detail is not null) config["detail"] = Detail(o.Detail);
        if (o.Position is { } position)
        {
            // Only the top corners are allowed; either bottom position throws.
            if (position is SMapToolPosition.BottomStart or SMapToolPosition.BottomEnd)
                throw new ArgumentException("sMap: the road attributes button sits in a corner", nameof(o));
            config["position"] = SMapToolRegistry.WebCorner(position);
        }

        // Control and Info are written only when false, so a config with nothing set stays empty.
        if (!o.Control) config["control"] = false;
        if (!o.Info) config["info"] = false;
        // An empty config is still on, with the page's own starting values.
        return config;
    }

    // null leaves a setting the page already has.
    internal static JsonObject Set(IEnumerable<string>? groups, string? detail, bool? open)
    {
        var command = new JsonObject { ["cmd"] = "setRoadAttributes" };
        if (groups is not null) command["groups"] = Strings(SMapRoadAttributeGroups.Normalize(groups));
        if (detail is not null) command["detail"] = Detail(detail);
        if (open is { } o) command["open"] = o;
        return command;
    }

    /// <summary>
    /// Anything other than exactly "full" becomes "standard", so "Full" gives "standard".
    /// </summary>
    private static string Detail(string d) =>
        d == "full" ? "full" : "standard";

    internal static SMapRoadAttributesState? State(JsonNode? n)
    {
        if (n is not JsonObject obj) return null;
        return new SMapRoadAttributesState(
            obj["available"] is JsonValue a && (a.GetValueKind() == System.Text.Json.JsonValueKind.True
                || a.GetValueKind() == System.Text.Json.JsonValueKind.False) ? a.GetValue<bool>() : null,
            GroupsOf(obj["groups"]),
            DetailOf(obj["detail"]),
            Bool(obj["open"]),
            Bool(obj["reduced"]));
    }

    internal static SMapRoadAttributesEventArgs Change(JsonObject m) =>
        new(GroupsOf(m["groups"]), DetailOf(m["detail"]), Bool(m["open"]));

    internal static SMapRoadAttributeClickEventArgs Click(JsonObject m)
    {
        // A missing rows array gives an empty list, and non-object entries are skipped.
        var rows = (m["rows"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(r => new SMapRoadAttributeFact(Text(r["id"]), Text(r["label"]), Text(r["value"])))
            .ToList();
        return new SMapRoadAttributeClickEventArgs(
            Coordinate(m["lngLat"], 0), Coordinate(m["lngLat"], 1),
            Coordinate(m["point"], 0), Coordinate(m["point"], 1),
            Text(m["title"]), rows, Attributes(m["road"]), Attributes(m["turn"]), Attributes(m["speeds"]));
    }

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 gives false.
    /// </summary>
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Entries that are not strings are dropped before the list is normalized.
    /// </summary>
    private static IReadOnlyList<string> GroupsOf(JsonNode? n) =>
        SMapRoadAttributeGroups.Normalize((n as JsonArray ?? [])
            .Select(x => x is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? (string?)v : null).OfType<string>());

    private static string DetailOf(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
        && (string?)v == "full"
            ? "full" : "standard";

    private static JsonArray Strings(IEnumerable<string> list)
    {
        var array = new JsonArray();
        foreach (var s in list) array.Add(s);
        return array;
    }

    /// <summary>
    /// For example, [12.5] with i = 1 gives null.
    /// </summary>
    internal static double? Coordinate(JsonNode? n, int i) =>
        n is JsonArray a && a.Count > i && a[i] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? v.GetValue<double>() : null;

    internal static string Text(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)v ?? "" : "";

    // A copy, so the attributes outlive the event.
    internal static JsonObject? Attributes(JsonNode? n) =>
        n is JsonObject o ? (JsonObject)o.DeepClone() : null;
}
