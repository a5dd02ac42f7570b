/*
 * Turns an offline region into request queries, unpacks and checks a downloaded tar, reads numbers
 * and names out of its manifest, and keeps the region's bookkeeping in region.json. Query and
 * PatchQuery build the request text, and Untar writes the tar's plain files and requires the
 * manifest, style and tile library among them. The manifest readers return null, zero or a
 * fallback instead of throwing on unreadable JSON. InfoJson writes an SMapOfflineInfo, and
 * ReadInfo rebuilds it, setting Ready or Expired against the clock. Pick and DueForRefresh choose
 * and flag held regions, and MapStyle rewrites a held style to point at a given base URL.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Asking for, unpacking, reading back and serving the offline regions held on the device.
/// </summary>
public static class SMapOfflineFiles
{

    /// <summary>The token in a region's style that stands for the offline server's base URL.</summary>
    public const string Placeholder = "{{REGION_DIR}}";

    /// <summary>The file that holds a region's bookkeeping, beside its library.</summary>
    public const string InfoFile = "region.json";

    /// <summary>How many days a region is good for where its manifest names no number.</summary>
    public const int DefaultValidDays = 30;

    /// <summary>
    /// What a patch of a region part is asked with: the part's own query, plus the version and
    /// the style hash the held region was built at.
    /// </summary>
    public static string PatchQuery(SMapOfflineRegion region, int part, string language, string fromVersion, string styleHash = null)
        => SMapTileSources.OfflineQuery(Query(region, part, language), null, fromVersion, styleHash);

    /// <summary>
    /// What a region part is asked for: its box and its zooms, the style and the language, and
    /// the region's extra layers.
    /// </summary>
    public static string Query(SMapOfflineRegion region, int part, string language)
    {
        // A null region fails here; part is a zero-based index into region.Bounds, so a number
        // past the last box throws from the list's indexer.
        ArgumentNullException.ThrowIfNull(region);
        var b = region.Bounds[part];
        // Example: a box of west 13.3, south 52.4, east 13.5, north 52.6 with MinZoom 0 gives
        // bbox=13.3,52.4,13.5,52.6&minzoom=0; each coordinate goes through Number, so culture and
        // exponent notation never reach the query.
        var q = "bbox=" + string.Join(",", new[] { b.West, b.South, b.East, b.North }.Select(Number))
                + "&minzoom=" + region.MinZoom.ToString(CultureInfo.InvariantCulture);
        // A null MaxZoom leaves maxzoom out of the query altogether.
        if (region.MaxZoom is { } max)
            q += "&maxzoom=" + max.ToString(CultureInfo.InvariantCulture);
        // Style and language are escaped as data, so a reserved character such as '&' cannot start
        // a new parameter.
        q += "&style=" + Uri.EscapeDataString(region.Style)
           + "&lang=" + Uri.EscapeDataString(language);
        // Layers are handed on for OfflineQuery to add; the version and style hash stay null here,
        // and only PatchQuery supplies them.
        return SMapTileSources.OfflineQuery(q, region.Layers, null, null);
    }

    /// <summary>The style hash the manifest names for the region, or null where it names none.</summary>
    public static string StyleHash(string manifest)
    {
        try
        {
            // The key comes from SMapTileSources.Str; a missing key, a non-string value, an empty
            // string or JSON that fails to parse all give null.
            return JsonNode.Parse(manifest)?[SMapTileSources.Str("patch", "regionStyleHash")] is JsonValue v
                   && v.TryGetValue(out string s) && s.Length > 0 ? s : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The library's own version, absent where the manifest names none.</summary>
    public static string ArchiveVersion(string manifest)
    {
        try
        {
            // The same rule as StyleHash with the version key: only a non-empty string counts.
            return JsonNode.Parse(manifest)?[SMapTileSources.Str("patch", "regionVersion")] is JsonValue v
                   && v.TryGetValue(out string s) && s.Length > 0 ? s : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The file a region's one-layer library lives in.</summary>
    public static string LayerFile(string layerId) =>
        SMapTileSources.Str("offlineLayers", "dir") + layerId + SMapTileSources.Str("offlineLayers", "suffix");

    /// <summary>A coordinate as the server itself writes it: plain, and never scientific.</summary>
    internal static string Number(double d)
    {
        // Going through decimal writes the value in plain digits with no exponent. Zeros are
        // trimmed only after a point: 12.50 becomes 12.5 and 2.0 becomes 2, while 120 has no point
        // and stays 120 instead of losing its zero.
        var s = ((decimal)d).ToString(CultureInfo.InvariantCulture);
        return s.Contains('.') ? s.TrimEnd('0').TrimEnd('.') : s;
    }

    /// <summary>The files a region's tar has to hold.</summary>
    private static readonly string[] Needed = { "manifest.json", "style.json", "region.pmtiles" };

    /// <summary>
    /// Unpacks the region's tar (gzip already off) into a directory. Every name is checked
    /// against that directory, so neither a name that climbs out of it nor a link is followed.
    /// </summary>
    public static IReadOnlyList<string> Untar(Stream tar, string directory) => Untar(tar, directory, Needed);

    /// <summary>Unpacks the tar, requiring each of <paramref name="needed"/> among its files.</summary>
    internal static IReadOnlyList<string> Untar(Stream tar, string directory, IReadOnlyList<string> needed)
    {
        ArgumentNullException.ThrowIfNull(tar);
        // The full path without a trailing separator is the prefix each entry must sit under; the
        // directory is made before any entry is read.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        Directory.CreateDirectory(root);
        var found = new List<string>();
        try
        {
            // leaveOpen keeps the caller's stream open after reading, so the caller still owns and
            // disposes it.
            using var reader = new TarReader(tar, leaveOpen: true);
            TarEntry entry;
            // With copyData false an entry's data is read straight from the stream, so it is
            // copied out inside the loop, before the next GetNextEntry call moves past it.
            while ((entry = reader.GetNextEntry(copyData: false)) != null)
            {
                // Directories, links and every other entry type are skipped without being written,
                // so only plain files reach the disk.
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                    continue;
                // Backslashes become forward slashes before the checks, so an entry named with
                // Windows separators is tested the same way.
                var name = entry.Name.Replace('\\', '/');
                var target = Path.GetFullPath(Path.Combine(root, name));
                // The resolved path must start with root plus a separator, so root itself and a
                // sibling such as root-x fail, and any '..' segment is refused even where it would
                // resolve inside, so a/../b throws too. Example: with root /data/r, ../r2/x
                // resolves to /data/r2/x and throws.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    || name.Split('/').Contains(".."))
                    throw new SMapException(SMapErrorKind.Format, "the region file names a path outside its directory: " + name);
                // Subdirectories named in the entry are made as needed; a name written twice ends
                // with the later entry's content and appears twice in the list.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var file = File.Create(target))
                    entry.DataStream?.CopyTo(file);
                found.Add(name);
            }
        }
        catch (System.Exception e) when (e is InvalidDataException or System.FormatException or EndOfStreamException)
        {
            // Only these three read errors become a Format error; other exceptions, such as disk
            // errors while writing, pass up unchanged.
            throw new SMapException(SMapErrorKind.Format, "the region file is not complete: " + e.Message, null, 0, e);
        }
        // Required names are compared with the normalized entry names, so each required file must
        // sit at the tar's top level under exactly that name.
        foreach (var name in needed)
            if (!found.Contains(name))
                throw new SMapException(SMapErrorKind.Format, "the region file has no " + name);
        return found;
    }

    /// <summary>How long a region is good for, as the manifest says: thirty days absent any number.</summary>
    public static int ValidDays(string manifest) =>
        ManifestNumber(manifest, "valid_days") is { } d && d > 0 ? (int)d : DefaultValidDays;

    /// <summary>How many tiles the region holds.</summary>
    public static long Tiles(string manifest) => ManifestNumber(manifest, "tiles") ?? 0;

    /// <summary>The language the region was built with, else the one fallen back on.</summary>
    public static string Language(string manifest, string fallback)
    {
        // A missing lang key gives the fallback, and a lang that is not a string makes GetValue
        // throw InvalidOperationException, which also gives the fallback; an empty string is
        // returned as it is.
        try { return JsonNode.Parse(manifest)?["lang"]?.GetValue<string>() ?? fallback; }
        catch (System.Exception e) when (e is System.Text.Json.JsonException or System.InvalidOperationException)
        { return fallback; }
    }

    /// <summary>A number the manifest names, or null where it is absent or not a number.</summary>
    private static long? ManifestNumber(string manifest, string name)
    {
        // Only a JSON number that fits a long counts: a quoted 7 or a 7.5 gives null, so ValidDays
        // falls back to 30 and Tiles to 0; ValidDays also replaces 0 or below with 30.
        try { return JsonNode.Parse(manifest)?[name] is JsonValue v && v.TryGetValue(out long n) ? n : (long?)null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>When a region stops being good to use: the moment it was held plus its validity days.</summary>
    public static System.DateTimeOffset ExpiresAt(System.DateTimeOffset downloadedAt, int validDays) =>
        downloadedAt.AddDays(validDays);


    /// <summary>How close to expiry a ready region becomes due for refresh.</summary>
    public static readonly System.TimeSpan RefreshBefore = System.TimeSpan.FromDays(3);

    /// <summary>Whether a ready region is within <see cref="RefreshBefore"/> of its expiry.</summary>
    public static bool DueForRefresh(SMapOfflineInfo info, System.DateTimeOffset now) =>
        info.State == SMapOfflineState.Ready && info.ExpiresAt - now <= RefreshBefore;

    /// <summary>
    /// The region a session keeps when several contain a position: the smallest ready box, else the
    /// newest one when no position is known rather than a guessed default.
    /// </summary>
    public static SMapOfflineInfo Pick(IEnumerable<SMapOfflineInfo> regions, SMapLatLng? center)
    {
        // Only Ready regions take part, so an Expired one is never picked, wherever it lies.
        var ready = regions.Where(r => r.State == SMapOfflineState.Ready).ToList();
        // With no position the newest ready region by DownloadedAt wins; with none ready the
        // result is null.
        if (center is not { } c)
            return ready.OrderByDescending(r => r.DownloadedAt).FirstOrDefault();
        // Box edges count as inside, and the smallest summed Area wins: of two containing regions
        // with areas 2 and 40, the one with area 2 is kept. OrderBy is stable, so equal areas keep
        // the input order; no containing region gives null rather than the newest.
        return ready
            .Where(r => r.Region.Contains(c.Lat, c.Lng))
            .OrderBy(r => r.Region.Area)
            .FirstOrDefault();
    }

    /// <summary>
    /// A region's <c>region.json</c>: the region, the language it was served in, its tile count,
    /// when it was held, when it expires and the recorded etags. States are never written: they
    /// are recomputed against the clock when the file is read back.
    /// </summary>
    public static string InfoJson(SMapOfflineInfo info, IReadOnlyList<string> etags)
    {
        // The byte size and State are not written: ReadInfo takes the size as an argument and sets
        // the state from the clock.
        ArgumentNullException.ThrowIfNull(info);
        var region = info.Region;
        // Times are stored as Unix milliseconds, so anything finer than a millisecond is lost on a
        // round trip; servedLanguage is the info's language, kept apart from the region's own
        // language written below.
        var obj = new JsonObject
        {
            ["id"] = region.Id,
            ["bounds"] = new JsonArray(region.Bounds.Select<SMapBounds, JsonNode>(b =>
                new JsonArray(b.West, b.South, b.East, b.North)).ToArray()),
            ["minZoom"] = region.MinZoom,
            ["style"] = region.Style,
            ["servedLanguage"] = info.Language,
            ["tiles"] = info.Tiles,
            ["downloadedAt"] = info.DownloadedAt.ToUnixTimeMilliseconds(),
            ["expiresAt"] = info.ExpiresAt.ToUnixTimeMilliseconds(),
            ["etags"] = new JsonArray(etags.Select<string, JsonNode>(e => JsonValue.Create(e)).ToArray()),
        };
        // maxZoom, language and layers are written only when set, and ReadInfo reads their absence
        // as null, null and no layers.
        if (region.MaxZoom is { } max)
            obj["maxZoom"] = max;
        if (region.Language is not null)
            obj["language"] = region.Language;
        if (region.Layers.Count > 0)
            obj["layers"] = new JsonArray(region.Layers.Select<string, JsonNode>(l => JsonValue.Create(l)).ToArray());
        return obj.ToJsonString();
    }

    /// <summary>Reads a <c>region.json</c> back into a record, or null where the file is unreadable.</summary>
    public static SMapOfflineInfo ReadInfo(string json, long bytes, System.DateTimeOffset now)
    {
        try
        {
            // A root that is not an object, such as an array or a bare value, gives null.
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var bounds = o["bounds"] as JsonArray;
            // The region is rebuilt through its checking constructor, so a stored id, box or zoom
            // that breaks its rules throws ArgumentException and the whole read returns null.
            var region = new SMapOfflineRegion(
                o["id"].GetValue<string>(),
                bounds.Select<JsonNode, SMapBounds>(n =>
                {
                    // Each box is a four-number array in west, south, east, north order, the order
                    // InfoJson writes.
                    var corners = (JsonArray)n;
                    return new SMapBounds(corners[0].GetValue<double>(), corners[1].GetValue<double>(),
                                          corners[2].GetValue<double>(), corners[3].GetValue<double>());
                }),
                o["minZoom"].GetValue<int>(), o["maxZoom"]?.GetValue<int>(), o["style"].GetValue<string>(),
                o["language"]?.GetValue<string>())
            {
                // Layers go through the init accessor, so OfflineLayers filters them again on
                // reading.
                Layers = o["layers"] is JsonArray layers
                    ? layers.Select(n => n.GetValue<string>()).ToList()
                    : System.Array.Empty<string>(),
            };
            // Expiry is taken from the stored value, not recomputed from downloadedAt and a day
            // count.
            var expiresAt = System.DateTimeOffset.FromUnixTimeMilliseconds(o["expiresAt"].GetValue<long>());
            // State is Ready only while now is strictly before expiresAt; at that exact moment or
            // later it is Expired.
            return new SMapOfflineInfo(
                region, now < expiresAt ? SMapOfflineState.Ready : SMapOfflineState.Expired,
                o["servedLanguage"].GetValue<string>(), o["tiles"].GetValue<long>(), bytes,
                System.DateTimeOffset.FromUnixTimeMilliseconds(o["downloadedAt"].GetValue<long>()), expiresAt);
        }
        catch (System.Exception e) when (e is System.Text.Json.JsonException or System.InvalidOperationException
                                          or System.NullReferenceException or System.InvalidCastException
                                          or System.ArgumentException or System.FormatException or SMapException)
        {
            // Any listed failure, such as a missing key raising NullReferenceException or a value
            // of the wrong JSON type, ends in null instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// The style a held region serves: the offline sprites, the placeholder replaced by
    /// <paramref name="baseUrl"/>, and every <c>pmtiles://</c> source written as an inline
    /// <c>tiles</c> template under <c>baseUrl + /tiles</c>, its zoom range pinned and its bounds
    /// set to the envelope.
    /// </summary>
    public static string MapStyle(string style, string baseUrl, int minZoom, int maxZoom, SMapBounds envelope)
    {
        // OfflineSprites runs on the raw text and the placeholder is replaced before parsing, so a
        // placeholder anywhere in the style becomes baseUrl, not only one in a source url. A root
        // that is not an object throws a Format error.
        var s = JsonNode.Parse(SMapTileSources.OfflineSprites(style).Replace(Placeholder, baseUrl, System.StringComparison.Ordinal))
                as JsonObject
                ?? throw new SMapException(SMapErrorKind.Format, "the region's style is not a JSON object");
        if (s["sources"] is JsonObject sources)
            foreach (var source in sources.Select(p => p.Value).ToList())
                if (source is JsonObject o && o["url"] is JsonValue v && v.TryGetValue(out string url)
                    && url.StartsWith("pmtiles://", System.StringComparison.Ordinal))
                {
                    // Dropping the url leaves the tiles template as the only tile address.
                    // Example: with a baseUrl B the template is B/tiles/{z}/{x}/{y}, the doubled
                    // braces writing single literal braces.
                    o.Remove("url");
                    o["tiles"] = new JsonArray($"{baseUrl}/tiles/{{z}}/{{x}}/{{y}}");
                    // The zoom range comes from the arguments and the bounds from the envelope,
                    // replacing whatever values the source held.
                    o["minzoom"] = minZoom;
                    o["maxzoom"] = maxZoom;
                    o["bounds"] = new JsonArray(envelope.West, envelope.South, envelope.East, envelope.North);
                }
        return s.ToJsonString();
    }
}
