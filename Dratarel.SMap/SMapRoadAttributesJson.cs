/*
 * Translates between the road attributes panel and the page's JSON. Config and Set build outgoing
 * config entries and commands; State, Change and Click read incoming messages into records and
 * event arguments. Outgoing groups pass through SMapRoadAttributeGroups.Normalize, and detail
 * collapses to standard or full. Incoming values are read field by field, so a missing or wrongly
 * typed field becomes false, an empty string, standard, null or an empty group list instead of
 * throwing. Click deep-clones its sub-objects so the event argument shares no nodes with the
 * incoming message.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>JSON shaping for the road attributes panel.</summary>
internal static class SMapRoadAttributesJson
{
    /// <summary>
    /// The <c>roadAttributes</c> config entry: <c>null</c> is off (the default), <c>false</c> is off stated out
    /// loud, and an object is on with the given starting values. Only values the caller gave are sent, so the
    /// page's defaults stay in one place.
    /// </summary>
    internal static JsonNode Config(SMapRoadAttributesOptions o)
    {
        // A null options object yields no entry at all, which leaves the page at its default.
        if (o == null)
        {
            return null;
        }

        // When disabled, a literal false is returned and every other option is ignored.
        if (!o.Enabled)
        {
            return JsonValue.Create(false);
        }

        JsonObject s = new();
        // A non-null list is written even when it is empty, because only null skips the key.
        if (o.Groups != null)
        {
            s["groups"] = Strings(SMapRoadAttributeGroups.Normalize(o.Groups));
        }

        if (o.Detail != null)
        {
            // Any detail other than exactly full is sent as standard.
            s["detail"] = Detail(o.Detail);
        }

        if (o.Position != null)
        {
            SMapToolPosition p = o.Position.Value;
            // None and Toolbar are refused because the button needs a corner; any other position
            // is turned into the page's corner name by WebCorner.
            if (p == SMapToolPosition.None || p == SMapToolPosition.Toolbar)
            {
                throw new ArgumentException("sMap: the road attributes button sits in a corner", nameof(o));
            }
            s["position"] = SMapToolRegistry.WebCorner(p);
        }

        // Control and Info add a key only when false, so the true case adds nothing to the object.
        if (!o.Control)
        {
            s["control"] = false;
        }

        if (!o.Info)
        {
            s["info"] = false;
        }

        return s;
    }

    /// <summary>The <c>setRoadAttributes</c> command map; only the fields the caller gave.</summary>
    internal static JsonObject Set(IEnumerable<string> groups, string detail, bool? open)
    {
        // The cmd key is always present, and each other key appears only for a non-null argument;
        // e.g. Set(null, "full", null) gives {"cmd":"setRoadAttributes","detail":"full"}.
        JsonObject m = new() { ["cmd"] = "setRoadAttributes" };
        if (groups != null)
        {
            m["groups"] = Strings(SMapRoadAttributeGroups.Normalize(groups));
        }

        if (detail != null)
        {
            m["detail"] = Detail(detail);
        }

        if (open != null)
        {
            m["open"] = open.Value;
        }

        return m;
    }

    /// <summary>
    /// Returns null unless the node is a JSON object.
    /// </summary>
    internal static SMapRoadAttributesState State(JsonNode n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }

        // Available stays null unless the key holds a JSON true or false, which keeps "not yet
        // reported" apart from false; the string "true" or a number also gives null.
        bool? available = o["available"] is JsonValue v
                          && v.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? v.GetValue<bool>()
            : null;
        return new SMapRoadAttributesState(available, GroupsOf(o["groups"]), DetailOf(o["detail"]), Bool(o["open"]),
                                           Bool(o["reduced"]));
    }

    internal static SMapRoadAttributesEventArgs Change(JsonObject m) =>
        new(GroupsOf(m["groups"]), DetailOf(m["detail"]), Bool(m["open"]));

    internal static SMapRoadAttributeClickEventArgs Click(JsonObject m)
    {
        // A missing or non-array rows value gives no facts, non-object rows are skipped, and each
        // missing field in a row becomes an empty string.
        JsonArray rows = m["rows"] as JsonArray ?? new JsonArray();
        List<SMapRoadAttributeFact> facts = rows.OfType<JsonObject>()
                                                .Select(r => new SMapRoadAttributeFact(Str(r["id"]), Str(r["label"]),
                                                                                       Str(r["value"])))
                                                .ToList();
        // Both pairs are read at index 0 and then 1; a short or non-numeric pair gives null
        // coordinates rather than an exception.
        return new SMapRoadAttributeClickEventArgs(Coord(m["lngLat"], 0), Coord(m["lngLat"], 1), Coord(m["point"], 0),
                                                   Coord(m["point"], 1), Str(m["title"]), facts, Obj(m["road"]),
                                                   Obj(m["turn"]), Obj(m["speeds"]));
    }

    /// <summary>Anything but the string <c>"full"</c> is the default.</summary>
    private static string Detail(string d) => d == "full" ? "full" : "standard";

    /// <summary>
    /// Only a JSON string equal to full, compared case-sensitively, gives full; FULL, a number or a
    /// missing key all give standard.
    /// </summary>
    private static string DetailOf(JsonNode n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String &&
        (string)v == "full"
            ? "full"
            : "standard";

    /// <summary>
    /// Only a JSON true counts, so false, a missing key, JSON null and the string "true" all read
    /// as false.
    /// </summary>
    private static bool Bool(JsonNode n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Non-string entries map to null and are dropped by OfType before normalizing, and a missing
    /// array becomes an empty sequence.
    /// </summary>
    private static IReadOnlyList<string> GroupsOf(JsonNode n) =>
        SMapRoadAttributeGroups.Normalize((n as JsonArray ?? new JsonArray()).Select(x =>
                                               x is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                                                   ? (string)v
                                                   : null).OfType<string>());

    private static JsonArray Strings(IEnumerable<string> list)
    {
        JsonArray a = new();
        foreach (string s in list)
        {
            a.Add(s);
        }

        return a;
    }

    /// <summary>One coordinate of a two-element JSON pair, or <c>null</c> when the pair is not what it should be.</summary>
    internal static double? Coord(JsonNode n, int i) =>
        n is JsonArray a && a.Count > i && a[i] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? v.GetValue<double>()
            : null;

    /// <summary>
    /// A number, a JSON null or a missing key becomes an empty string, so callers never receive
    /// null here.
    /// </summary>
    internal static string Str(JsonNode n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                                                  ? (string)v ?? ""
                                                  : "";

    /// <summary>
    /// A copy of a sub-node, or <c>null</c>, so the event argument can be handed to the caller on its own.
    /// </summary>
    internal static JsonObject Obj(JsonNode n) => (n as JsonObject)?.DeepClone() as JsonObject;
}
