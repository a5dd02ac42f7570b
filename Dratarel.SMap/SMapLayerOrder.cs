/*
 * Keeps layer ids sorted by declared z-index, with ties broken by a running sequence number, and
 * works out which engine layer a new layer should be inserted below. Add must record an id before
 * BeforeLayerId can place it, because an unrecorded id yields null. Both lookups take two
 * callbacks: one expands a declared id into engine layer names, such as those EngineLayerIds
 * builds from the SourceId prefix, and the other keeps only names that currently exist, so layers
 * not yet created are skipped.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dratarel.SMap;

/// <summary>
/// Bookkeeping for the active map layers: layers are kept in declared
/// <c>ZIndex</c> order (ties in add order, re-adding an existing id moves it
/// to the end of its band). The lookup walks entries nearest-up first and
/// returns the first engine layer for which <c>exists</c> says yes, or null.
/// </summary>
public sealed class SMapLayerOrder
{
    /// <summary>
    /// Seq breaks ZIndex ties so equal bands keep add order; List.Sort is not a stable sort, so
    /// without it ties could reorder.
    /// </summary>
    private readonly record struct Entry(string Id, int ZIndex, long Seq);

    /// <summary>
    /// Id of the basemap buildings layer.
    /// </summary>
    public const string BuildingsLayerId = "smap-buildings-3d";

    /// <summary>The base map's own style source id.</summary>
    public const string BasemapSource = "basemap";

    private readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>();
    /// <summary>
    /// Incremented on every Add and never reset, so a re-added id gets a higher Seq than everything
    /// already in its band.
    /// </summary>
    private long nextSeq;

    /// <summary>Declared ZIndex order, below-most first.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Ids => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select<Entry, string>(entries, (Entry e) => e.Id));

    /// <summary>True when <paramref name="id"/> has a declared entry.</summary>
    public bool Contains(string id) => System.Linq.Enumerable.Any<Entry>(entries, (Entry e) => e.Id == id);

    /// <summary>
    /// Records <paramref name="id"/>'s declared <paramref name="zIndex"/>
    /// (replacing any earlier entry for the same id), keeping <see cref="Ids"/>
    /// sorted ascending.
    /// </summary>
    public void Add(string id, int zIndex)
    {
        // Removing first keeps at most one entry per id, so FindIndex and Ids never see a stale
        // position.
        entries.RemoveAll((Entry e) => e.Id == id);
        entries.Add(new Entry(id, zIndex, nextSeq++));
        // Example: add a(0), b(5), c(0) gives seqs 0, 1, 2 and order a, c, b; re-adding a at 0
        // gives seq 3 and order c, a, b.
        entries.Sort(delegate (Entry a, Entry b)
        {
            int num = a.ZIndex.CompareTo(b.ZIndex);
            return (num != 0) ? num : a.Seq.CompareTo(b.Seq);
        });
    }

    /// <summary>Forgets <paramref name="id"/>. No-op when absent.</summary>
    public void Remove(string id)
    {
        entries.RemoveAll((Entry e) => e.Id == id);
    }

    /// <summary>The geojson source id for a layer id.</summary>
    public static string SourceId(string id)
    {
        return "smap-" + id;
    }

    /// <summary>
    /// The ordered engine layer names a geojson <paramref name="id"/> of
    /// <paramref name="kind"/> owns, depending on
    /// <paramref name="clustered"/>/<paramref name="label"/>/<paramref name="extruded"/>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> EngineLayerIds(string id, SMapLayerKind kind, bool clustered = false, bool label = false, bool extruded = false)
    {
        string text = SourceId(id);
        System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
        // Style returns the raw id without the prefix, and any kind not listed yields an empty
        // list. Example: id "x" as clustered, labelled points gives smap-x-clusters, smap-x-count,
        // smap-x-points, smap-x-labels.
        switch (kind)
        {
            case SMapLayerKind.Points:
                if (clustered)
                {
                    list.Add(text + "-clusters");
                    list.Add(text + "-count");
                }

                list.Add(text + "-points");
                if (label)
                {
                    list.Add(text + "-labels");
                }

                break;
            case SMapLayerKind.Lines:
                list.Add(text + "-lines");
                break;
            case SMapLayerKind.Polygons:
                if (extruded)
                {
                    list.Add(text + "-extrusion");
                }
                else
                {
                    list.Add(text + "-fill");
                    list.Add(text + "-outline");
                }

                break;
            case SMapLayerKind.Style:
                list.Add(id);
                break;
        }

        return list;
    }

    /// <summary>
    /// The id to position the layer below: the first existing engine layer of
    /// the nearest-above declared entry, or null. <paramref name="engineLayers"/>
    /// returns the engine layer names a layer id has; <paramref name="exists"/>
    /// decides which of those count.
    /// </summary>
    public string? BeforeLayerId(string id, System.Func<string, System.Collections.Generic.IEnumerable<string>> engineLayers, System.Func<string, bool> exists)
    {
        int num = entries.FindIndex((Entry e) => e.Id == id);
        if (num < 0)
        {
            return null;
        }

        // Only entries after this one are checked: higher ZIndex, or the same ZIndex added later.
        // From the first entry with a live layer, the first existing name in list order wins,
        // which for clustered points is the clusters layer.
        for (int i = num + 1; i < entries.Count; i++)
        {
            string text = System.Linq.Enumerable.FirstOrDefault(engineLayers(entries[i].Id), exists);
            if (text != null)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// <see cref="BeforeLayerId"/> for the basemap buildings layer, which
    /// sits below all declared entries.
    /// </summary>
    public string? BuildingsBeforeLayerId(System.Func<string, System.Collections.Generic.IEnumerable<string>> engineLayers, System.Func<string, bool> exists)
    {
        // Starts at the lowest entry, so the buildings layer goes under every declared layer that
        // currently exists; an empty list or no live layers gives null.
        foreach (Entry entry in entries)
        {
            string text = System.Linq.Enumerable.FirstOrDefault(engineLayers(entry.Id), exists);
            if (text != null)
            {
                return text;
            }
        }

        return null;
    }
}
