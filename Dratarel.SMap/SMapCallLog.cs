/*
 * Keeps an ordered list of the calls made to the viewer, so that a rebuild can replay them as
 * commands in the same order. Add collapses entries as they come in: a replacing call drops its
 * earlier (method, owner) entry, and a new make clears what was recorded under its owner.
 * RemoveLayer and RemoveSource either drop the entries of an object or, when nothing was recorded
 * for it, append a removal entry. Has, Made and RemovedAfterMade read that same list to decide
 * whether an object currently exists, and Entry.Command turns each entry back into a command
 * object.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// The calls made to the viewer so far, kept so that a rebuild can replay them.
///
/// Entries are ordered and carry raw arguments, so rebuilding replays the same
/// operations and the same handles are recreated. A second make of an object
/// replaces its earlier entries, and a removal drops the entries it undoes.
/// </summary>
internal sealed class SMapCallLog
{
    /// <summary>The calls made so far, in order.</summary>
    internal IReadOnlyList<Entry> Entries => entries;

    /// <summary>Has anything been made for this object, and not since taken back?</summary>
    ///
    /// <remarks>A marker-bearing <c>addData</c> group counts too, along with the
    /// row streams led under it.</remarks>
    internal bool Has(string layerId)
    {
        // Both checks read the same list: an object exists when some entry made it and, scanning
        // back from the end, a make is reached before any removeLayer for that id.
        return entries.Any(e => Made(e, layerId)) && !RemovedAfterMade(layerId);
    }

    /// <summary>
    /// For these methods the entry's Owner is the id of the object it creates, so Made compares the
    /// Owner directly.
    /// </summary>
    private static readonly HashSet<string> Makers = new(StringComparer.Ordinal)
    {
        "addStyleLayer", "addRasterLayer", "addWmsLayer",
        "addWmtsLayer", "addVectorTiles", "addArcGisLayer",
    };

    /// <summary>What a second call REPLACES rather than adding, each keyed by
    /// (method, owner): one basemap, each layer's visibility and data.</summary>
    /// <remarks>A second call must REPLACE the recorded entry, not append beside it,
    /// or a rebuild would replay every value the object has ever had.</remarks>
    private static readonly HashSet<string> Replacing = new(StringComparer.Ordinal)
    {
        "setBasemap", "setVisible", "setData",
    };

    /// <summary>Whether `e` made the object <paramref name="id"/>.</summary>
    private static bool Made(Entry e, string id)
    {
        if (Makers.Contains(e.Method))
        {
            return e.Owner == id;
        }
        if (e.Method == "addData")
        {
            // An addData entry's Owner is its group, so it makes the group and both row streams;
            // for group "g" the ids "g", "g:lines" and "g:areas" all match.
            return GroupOf(e.Owner, id);
        }
        // A loadLayers entry makes every id or group named in the objects of its first argument's
        // "layers" array; {"layers":[{"id":"x","group":"g"}]} makes both "x" and "g".
        if (e.Method == "loadLayers" && e.Args.Count > 0 && e.Args[0]?["layers"]
                                                            is JsonArray layers)
        {
            return layers.Any(l => l is JsonObject o
                                   && (Text(o["id"]) == id || Text(o["group"]) == id));
        }
        return false;
    }

    /// <summary>Records a call, letting a second call to the same (method, owner)
    /// REPLACE the first rather than accumulate under one key.
    ///</summary>
    internal void Add(Entry e)
    {
        // Drops the earlier entry with the same method and owner before appending, so only the
        // latest value is replayed; two null owners also match each other here.
        if (Replacing.Contains(e.Method))
        {
            entries.RemoveAll(x => x.Method == e.Method && x.Owner == e.Owner);
        }
        // A second make of the same owner clears its earlier entries first;
        // the sources it draws from stay.
        if (Makers.Contains(e.Method) || e.Method == "addData")
        {
            // `addData`'s owner is its GROUP, whose row streams are
            // `<group>:lines` / `<group>:areas` — clear those too.
            entries.RemoveAll(x => x.Method != "addSource"
                && (x.Owner == e.Owner
                    || (e.Method == "addData"
                        && (x.Owner == e.Owner + ":lines" || x.Owner == e.Owner + ":areas"))));
        }
        // The new entry goes to the end, so a replaced call is replayed after everything recorded
        // before it.
        entries.Add(e);
    }

    /// <summary>
    /// Records that `id` no longer exists, so a rebuild does not recreate it.
    /// It does NOT remove a shared source the layer draws from, since other
    /// layers may still read it. When `id` is only known as a source, the
    /// source and every layer drawing from it go (<see cref="RemoveSource"/>).
    /// </summary>
    internal void RemoveLayer(string id)
    {
        // A data group takes its row streams with it.
        if (entries.Any(e => e.Method == "addData" && e.Owner == id))
        {
            // Removes the group, its row streams and every other entry under those owners, and
            // records no removal, so a rebuild never creates the group at all.
            entries.RemoveAll(e => e.Owner == id || e.Owner == id + ":lines" || e.Owner == id + ":areas");
            return;
        }
        // A made layer collapses with everything recorded under its owner.
        if (entries.Any(e => Makers.Contains(e.Method) && e.Owner == id))
        {
            // The make is gone from the log, so dropping everything under the owner is enough and
            // no removeLayer entry is added.
            entries.RemoveAll(e => e.Owner == id);
            return;
        }
        // A shared source is recorded as `source:<id>`; removing it drags its readers.
        if (!Has(id) && entries.Any(e => e.Owner == "source:" + id))
        {
            // Reached only when nothing currently made has this id but entries exist under
            // "source:" plus the id.
            RemoveSource(id);
            return;
        }
        // Here the object was made by an entry that cannot be dropped alone, such as a loadLayers
        // batch, so its other entries go and an explicit removeLayer is appended for the replay to
        // run after that batch.
        entries.RemoveAll(e => e.Owner == id && !Made(e, id));
        // The removal is always recorded; a removal of nothing is a no-op.
        entries.Add(new Entry("removeLayer", SMapInteropCommands.Args(id), id));
    }

    /// <summary>
    /// Drops a source's entries AND those of every layer drawing from it; when
    /// nothing was recorded for them, the removal itself is recorded.
    /// </summary>
    internal void RemoveSource(string id)
    {
        // Shared sources are recorded under this prefixed owner, keeping them apart from layer
        // ids.
        string owner = "source:" + id;
        // Readers are the owners of addStyleLayer entries whose first argument is an object with a
        // "source" string equal to the id.
        var readers = entries
            .Where(e => e.Method == "addStyleLayer" && e.Args.Count > 0
                        && e.Args[0] is JsonObject s && s["source"] is JsonValue v
                        && v.TryGetValue(out string? src) && src == id)
            .Select(e => e.Owner)
            .ToHashSet();
        // Removes the source's entries and every entry of each reader; only when the source had
        // no entries of its own is a removeSource entry appended, with the prefixed owner.
        bool made = entries.Any(e => e.Owner == owner);
        entries.RemoveAll(e => e.Owner == owner
                               || (e.Owner != null && readers.Contains(e.Owner)));
        if (!made)
        {
            entries.Add(new Entry("removeSource", SMapInteropCommands.Args(id), owner));
        }
    }

    /// <summary>The basemap configuration from the last call, or null when none ran.</summary>
    internal JsonObject? Basemap
        => entries.LastOrDefault(e => e.Method == "setBasemap")?.Args.FirstOrDefault() as JsonObject;

    /// <summary>A JSON string's text, or null when the node is not a string.</summary>
    private static string? Text(JsonNode? n)
        => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>Whether <paramref name="id"/> is the group a marker-bearing <c>addData</c>
    /// made, or one of the row streams it led under it.</summary>
    private static bool GroupOf(string? group, string id)
        => group != null && (id == group
                             || id == group + ":lines"
                             || id == group + ":areas");

    /// <summary>Whether the last MAKE for <paramref name="id"/> was followed by
    /// its removal — i.e. the object is currently gone.</summary>
    private bool RemovedAfterMade(string id)
    {
        // Scans from the newest entry, so whichever comes first, a removeLayer for the id or an
        // entry that made it, decides the result.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            Entry e = entries[i];
            if (e.Method == "removeLayer" && e.Owner == id)
            {
                return true;
            }
            if (Made(e, id))
            {
                return false;
            }
        }
        // An id never made and never removed counts as not removed.
        return false;
    }

    /// <summary>
    /// The one list that Entries exposes, in the order the calls will be replayed.
    /// </summary>
    private readonly List<Entry> entries = new();

    /// <summary>One recorded call, replayable as a command.</summary>
    internal sealed record Entry(string Method, JsonArray Args, string? Owner,
                                 int? TapIndex = null, string? TapId = null)
    {
        /// <summary>
        /// The optional id is passed through to the command, along with the tap index and tap id
        /// the entry carries.
        /// </summary>
        internal JsonObject Command(int? id = null)
            => SMapInteropCommands.Call(Method, Args, id, TapIndex, TapId);
    }
}
