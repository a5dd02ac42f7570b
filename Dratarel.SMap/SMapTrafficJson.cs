/*
 * Builds and reads the JSON of the traffic bridge: the 'traffic' config object and the
 * 'setTraffic' and 'trafficFeature' commands going out, and the state, change, click and feature
 * payloads coming back. Incoming fields are read one by one, and a field of the wrong JSON type is
 * treated as absent (null, or false for flags). Group lists pass through
 * SMapTrafficGroups.Normalize in both directions. SMapTrafficMemory records what was asked and
 * what was confirmed, so that Config and Replay can give a rebuilt control the last shown flag and
 * groups, plus one open request made before the page was ready.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>The mini app's traffic bridge contract, shared by every host: the commands the host sends and the events it
/// reports back. Feature ids are whole numbers from 0 up to 2^53 - 1.</summary>
internal static class SMapTrafficJson
{
    /// <summary>The largest integer a JSON number holds exactly, and the ceiling on a feature's id.</summary>
    internal const long MaxId = 9007199254740991L;

    /// <summary>The 'traffic' config object the bridge's calls carry (null when the host offers no traffic). The
    /// caller's groups travel normalized.</summary>
    internal static JsonObject Config(SMapTrafficOptions o, bool? shown = null, IReadOnlyList<string>? groups = null)
    {
        // Null options, or options without GetToken, yield null, so every caller must accept a
        // missing config.
        if (o?.GetToken is null)
        {
            return null;
        }
        var json = new JsonObject();
        // An explicit shown argument wins over o.Shown, even when it is false. The key is written
        // only when true: with shown = false and o.Shown = true, no "shown" key is sent.
        if (shown ?? o.Shown)
        {
            json["shown"] = true;
        }
        // A groups argument replaces o.Groups whole. When both are null the key is left out, but
        // an empty list still writes the key.
        IReadOnlyList<string> g = groups ?? o.Groups;
        if (g is not null)
        {
            json["groups"] = Strings(SMapTrafficGroups.Normalize(g));
        }
        if (o.Position is { } p)
        {
            // A null Position writes no key. Only the four corners map to a web corner name.
            switch (p)
            {
                case SMapToolPosition.None or SMapToolPosition.Toolbar:
                    throw new ArgumentException("sMap: the traffic button sits in a corner", nameof(o));
                default:
                    json["position"] = SMapToolRegistry.WebCorner(p);
                    break;
            }
        }

        // Only false is written for control and info, so true sends nothing.
        if (!o.Control)
        {
            json["control"] = false;
        }
        if (!o.Info)
        {
            json["info"] = false;
        }
        return json;
    }

    /// <summary>The 'setTraffic' command a change puts on the bridge's queue.</summary>
    internal static JsonObject Set(bool? shown, IEnumerable<string>? groups, bool? open)
    {
        // Each null argument leaves its key out, so the command carries only the fields being
        // changed. For example, Set(true, null, null) gives {"cmd":"setTraffic","shown":true}.
        var json = new JsonObject { ["cmd"] = "setTraffic" };
        if (shown is { } s)
        {
            json["shown"] = s;
        }
        if (groups is not null)
        {
            json["groups"] = Strings(SMapTrafficGroups.Normalize(groups));
        }
        if (open is { } o)
        {
            json["open"] = o;
        }
        return json;
    }

    /// <summary>The 'trafficFeature' command asking for one feature's details.</summary>
    internal static JsonObject FeatureCommand(long id)
    {
        // Negative ids are rejected, and so are ids above 2^53 - 1, because such ids cannot pass
        // through a JSON number without rounding.
        if (id is < 0 or > MaxId)
        {
            throw new ArgumentOutOfRangeException(nameof(id), id, "sMap: a traffic feature's id is a whole number up to 2^53 - 1");
        }
        return new JsonObject { ["cmd"] = "trafficFeature", ["id"] = id };
    }

    /// <summary>The traffic state the bridge's 'trafficState' reply carries - null when the reply is not an object.</summary>
    internal static SMapTrafficState State(JsonNode n)
    {
        if (n is not JsonObject m)
        {
            return null;
        }

        // 'available' is tri-state and is null when it is missing or not a boolean. Shown and open
        // fall back to false instead.
        return new SMapTrafficState(
            Available: m["available"] is JsonValue a && a.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? a.GetValue<bool>() : (bool?)null,
            Shown: Bool(m["shown"]),
            Groups: GroupsOf(m["groups"]),
            Open: Bool(m["open"]));
    }

    /// <summary>The state a 'trafficChange' event carries.</summary>
    internal static SMapTrafficEventArgs Change(JsonObject m) =>
        new(Bool(m["shown"]), GroupsOf(m["groups"]), Bool(m["open"]));

    /// <summary>The object a 'trafficClick' event carries - null without a usable, safe identifier.</summary>
    internal static SMapTrafficClickEventArgs Click(JsonObject m)
    {
        // A missing, fractional, negative or too-large id drops the whole click. The group
        // defaults to "", and each coordinate is null on its own when absent.
        if (IdOf(m["id"]) is not { } id)
        {
            return null;
        }
        return new SMapTrafficClickEventArgs(id, Text(m["group"]) ?? "", Coord(m["lngLat"], 0), Coord(m["lngLat"], 1),
            Coord(m["point"], 0), Coord(m["point"], 1));
    }

    /// <summary>The object a 'trafficFeature' request resolves to. Optional or wrongly-typed fields are treated as
    /// absent rather than failing the whole request, and a missing id falls back to the one asked for. Throws when the
    /// reply is not an object.</summary>
    internal static SMapTrafficFeature Feature(JsonNode n, long asked)
    {
        // Only a non-object reply fails. The source is built only when it is an object, and a
        // missing or bad id falls back to the id that was asked for.
        if (n is not JsonObject m)
        {
            throw new SMapException(SMapErrorKind.Page, "the traffic feature's details could not be read");
        }
        SMapTrafficSource s = m["source"] is JsonObject so
            ? new SMapTrafficSource(Text(so["code"]) ?? "", Text(so["name"]) ?? "") : null;
        return new SMapTrafficFeature(
            Id: IdOf(m["id"]) ?? asked,
            Feed: Text(m["feed"]), Group: Text(m["group"]) ?? "", Subtype: Text(m["subtype"]),
            Title: Text(m["title"]), Description: Text(m["description"]), Image: Text(m["image"]),
            Media: Text(m["media"]), Source: s, Attribution: Text(m["attribution"]));
    }

    /// <summary>Whole and within double precision exactly, read from a JSON number's own token (not through a double,
    /// which could round a too-long one to a whole number).</summary>
    private static long? IdOf(JsonNode n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number &&
        decimal.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0 && d <= MaxId && d == decimal.Truncate(d)
            ? (long)d : null;

    /// <summary>
    /// Only JSON strings are read. A number gives null here.
    /// </summary>
    private static string Text(JsonNode n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? (string)v : null;

    /// <summary>
    /// Only the literal true counts. Missing, false, "true" or 1 all read as false.
    /// </summary>
    private static bool Bool(JsonNode n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>
    /// A missing or non-array value normalizes an empty list. Non-string entries are dropped before
    /// normalizing.
    /// </summary>
    private static IReadOnlyList<string> GroupsOf(JsonNode n) =>
        SMapTrafficGroups.Normalize((n as JsonArray ?? new JsonArray()).Select(Text).OfType<string>());

    private static JsonArray Strings(IEnumerable<string> list)
    {
        var array = new JsonArray();
        foreach (string s in list)
        {
            array.Add(s);
        }
        return array;
    }

    /// <summary>A number out of a JSON array such as the bridge's [longitude, latitude] pair - null when the entry is
    /// missing or not a number.</summary>
    internal static double? Coord(JsonNode n, int i) =>
        n is JsonArray a && a.Count > i && a[i] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? ((double)v) : (double?)null;
}

/// <summary>The live traffic control's state, remembered so a rebuilt control can be given what the host last asked
/// and what the app last confirmed. Not synchronized.</summary>
internal sealed class SMapTrafficMemory
{
    /// <summary>
    /// Null means nothing has been asked or confirmed for that field yet.
    /// </summary>
    private bool? shown;
    private IReadOnlyList<string> groups;
    private bool? open;

    /// <summary>The configuration object the host's next control creation carries.</summary>
    internal JsonObject Config(SMapTrafficOptions o) => SMapTrafficJson.Config(o, shown, groups);

    /// <summary>The command a change makes, recording what was asked one field at a time. An open request is kept
    /// only while the page is not ready.</summary>
    internal JsonObject Set(bool? newShown, IEnumerable<string> newGroups, bool? newOpen, bool pageReady)
    {
        // Groups are normalized once, so the stored copy and the sent copy are the same list.
        IReadOnlyList<string> g = newGroups is null ? null : SMapTrafficGroups.Normalize(newGroups);
        if (newShown.HasValue) shown = newShown;
        if (g is not null) groups = g;
        // When the page is ready, open goes straight out and is not remembered, so Replay will not
        // reopen it. Set(null, null, true, false) stores open = true until the next Replay.
        if (newOpen.HasValue && !pageReady) open = newOpen;
        return SMapTrafficJson.Set(newShown, g, newOpen);
    }

    /// <summary>What the app last confirmed: what traffic was switched to, and the group set it holds.</summary>
    internal void Reported(SMapTrafficEventArgs e)
    {
        // A confirmation overwrites shown and groups but leaves a pending open alone. After this
        // call shown is never null, so Replay always returns a command.
        shown = e.Shown;
        groups = e.Groups;
    }

    /// <summary>What to send a control that has just been built: what was last asked or confirmed as a single command,
    /// or null when nothing was. A pending open request is sent once.</summary>
    internal JsonObject Replay()
    {
        // Returns null only when no field has ever been recorded.
        if (shown is null && groups is null && open is null)
        {
            return null;
        }
        JsonObject json = SMapTrafficJson.Set(shown, groups, open);
        // Clearing open makes a second rebuild send no open request again.
        open = null;
        return json;
    }
}
