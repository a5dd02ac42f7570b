/*
 * Serves one downloaded region's map from disk, in answer to requests on the page origin under
 * /offline/{id}/. Answer splits the path, asks the store for the id's part directories and sends
 * the request to the style, tile, layer-tile or font and sprite handler. Tile and layer-tile
 * requests try each part's archive, narrowest declared box first, and the first hit wins. Opened
 * archives are kept in a dictionary shared by all handlers, keyed by file path and last write
 * time.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Answers a downloaded region without a network.
/// <para>It reads the archives a <see cref="SMapOffline"/> already holds, and
/// those alone. The URLs are <c>smap-app.example</c>, which no server holds:
/// names for the installation's own bytes. They cover the style, the tiles,
/// each overlay layer's tiles, and the fonts and sprites.</para>
/// </summary>
public sealed class SMapOfflineServer
{
    /// <summary>
    /// Requests whose path does not start with this prefix are not handled here and get a 404 from
    /// Answer.
    /// </summary>
    public const string PathPrefix = "/offline/";

    private readonly SMapOffline store;
    /// <summary>
    /// Cache of opened archives, keyed by "path|write-ticks" so that a rewritten file gets a new
    /// entry.
    /// </summary>
    private readonly Dictionary<string, SMapPmtiles> archives =
        new(StringComparer.Ordinal);

    public SMapOfflineServer(SMapOffline store)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public static string BaseUrl(string id) =>
        SMapPage.Origin + PathPrefix + Uri.EscapeDataString(id);
    public static string StyleUrl(string id) => BaseUrl(id) + "/style.json";

    public static string LayerTilesUrl(string id, string layerId) =>
        BaseUrl(id) + "/layers/" + Uri.EscapeDataString(layerId) + "/{z}/{x}/{y}";

    public static bool Handles(Uri url) =>
        SMapPage.IsPage(url) && url.AbsolutePath.StartsWith(PathPrefix, StringComparison.Ordinal);

    public SMapPageAnswer Answer(Uri url)
    {
        if (!Handles(url)) return NotFound();
        // Segments are split before they are unescaped, so an escaped slash ends up inside one
        // segment, where File rejects it. For example, /offline/abc/tiles/3/4/5 gives
        // ["abc","tiles","3","4","5"].
        var path = url.AbsolutePath[PathPrefix.Length..].Split('/')
            .Select(Uri.UnescapeDataString).ToArray();
        // A bare "/offline/abc" yields one segment and is a 404, and so is an id that fails
        // validation.
        if (path.Length < 2 || !SMapOfflineRegion.IsValidId(path[0])) return NotFound();
        var parts = store.PartDirectories(path[0]);
        if (parts == null || parts.Count == 0) return NotFound();

        try
        {
            var rest = path.Skip(1).ToArray();
            if (rest.Length == 1 && rest[0] == "style.json")
                return Style(path[0], parts);
            if (rest.Length == 4 && rest[0] == "tiles"
                && int.TryParse(rest[1], out var z)
                && long.TryParse(rest[2], out var x) && long.TryParse(rest[3], out var y))
                return Tile(parts, z, x, y);
            if (rest.Length == 5 && rest[0] == "layers"
                && SMapTileSources.IsLayerId(rest[1])
                && int.TryParse(rest[2], out var lz)
                && long.TryParse(rest[3], out var lx) && long.TryParse(rest[4], out var ly))
                return LayerTile(parts, rest[1], lz, lx, ly);
            // A layers path that does not fit the five-segment form stops here as a 404.
            if (rest.Length >= 1 && rest[0] == "layers") return NotFound();
            if (rest.Length >= 2 && (rest[0] == "fonts" || rest[0] == "sprites"))
                return File(parts, rest);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SMapException or JsonException)
        {
            // Only these read and parse failures become a 500 with the message; any other
            // exception reaches the caller.
            return new SMapPageAnswer(500, "text/plain; charset=utf-8",
                                      Encoding.UTF8.GetBytes("sMap: " + e.Message));
        }
        return NotFound();
    }

    private SMapPageAnswer Style(string id, IReadOnlyList<string> parts)
    {
        var style = System.IO.File.ReadAllText(Path.Combine(parts[0], "style.json"));
        // The style comes from the first part alone, but every part's archive header is opened.
        // The zoom range runs from the lowest minimum to the highest maximum, so parts spanning
        // 0–10 and 5–14 give 0–14.
        var headers = parts.Select(p => Archive(p).Head).ToList();
        var descriptor = store.ReadyRegions().FirstOrDefault(r => r.Id == id)?.Region;
        // When no ready region matches the id, the envelope is the whole world in web-mercator
        // latitude limits.
        var body = SMapOfflineFiles.MapStyle(style, BaseUrl(id),
            headers.Min(h => h.MinZoom), headers.Max(h => h.MaxZoom),
            descriptor?.Envelope ?? new SMapBounds(-180, -85.0511, 180, 85.0511));
        return new SMapPageAnswer(200, "application/json", Encoding.UTF8.GetBytes(body));
    }

    // The place is asked in every archive the id holds, narrowest first — the
    // declared boxes take that order off the disk; an archive that cannot
    // tell its own box sorts as everywhere. An absent place anywhere is empty.
    private SMapPageAnswer Tile(IReadOnlyList<string> parts, int z, long x, long y)
    {
        // A zoom outside 0–26 is an empty 204 rather than an error, so the map simply draws
        // nothing there.
        if (z < 0 || z > 26) return NoContent();
        foreach (var part in parts.OrderBy(BoxArea))
        {
            var archive = Archive(part);
            var tile = archive.Tile(z, x, y);
            // The first archive holding the tile answers, and its header's tile type sets the
            // content type.
            if (tile != null) return new SMapPageAnswer(200, TileType(archive.Head.TileType), tile);
        }
        return NoContent();
    }

    /// <summary>
    /// One overlay's layer from the parts that carry it, narrowest first; an
    /// absent place anywhere is empty, and an archive without the layer is
    /// not asked.
    /// </summary>
    private SMapPageAnswer LayerTile(
        IReadOnlyList<string> parts, string layerId, int z, long x, long y)
    {
        if (z < 0 || z > 26) return NoContent();
        foreach (var part in parts.OrderBy(BoxArea))
        {
            var file = Path.Combine(
                part, SMapOfflineFiles.LayerFile(layerId).Replace('/', Path.DirectorySeparatorChar));
            // Parts that do not carry this layer's archive are skipped without being opened.
            if (!System.IO.File.Exists(file)) continue;
            var archive = ArchiveAt(file);
            var tile = archive.Tile(z, x, y);
            if (tile != null) return new SMapPageAnswer(200, TileType(archive.Head.TileType), tile);
        }
        return NoContent();
    }

    /// <summary>
    /// Sort key: width times height of the manifest's four-number bbox, so [0,0,10,5] gives 50. The
    /// manifest is read again on every call.
    /// </summary>
    private static double BoxArea(string partDir)
    {
        try
        {
            var manifest = JsonNode.Parse(System.IO.File.ReadAllText(Path.Combine(partDir, "manifest.json")));
            if (manifest?["bbox"] is JsonArray box && box.Count == 4)
                return ((double)box[2]! - (double)box[0]!) * ((double)box[3]! - (double)box[1]!);
        }
        catch (Exception e) when (
            e is IOException or JsonException or InvalidOperationException or FormatException)
        {
            // A partial that cannot say where it covers sorts as everywhere.
        }
        // Returning the largest double puts parts without a readable box last.
        return double.MaxValue;
    }

    private static SMapPageAnswer File(IReadOnlyList<string> parts, string[] path)
    {
        // Empty, dot, dot-dot and separator-bearing segments are refused before any path is built.
        if (path.Any(s => s.Length == 0 || s == "." || s == ".." || s.Contains('\\') || s.Contains('/') || s.Contains(':')))
            return NotFound();
        // Parts are tried in the store's order, not by box area. A file found nowhere is an empty
        // 200 for fonts and a 404 for sprites.
        foreach (var segment in parts)
        {
            var root = Path.GetFullPath(segment);
            var full = Path.GetFullPath(Path.Combine([root, ..path]));
            // Comparing against root plus a separator keeps the result inside root, excluding root
            // itself and sibling names such as root2.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return NotFound();
            if (System.IO.File.Exists(full))
                return new SMapPageAnswer(200, ContentType(full), System.IO.File.ReadAllBytes(full));
        }
        // A glyph range no part carries answers empty.
        return path[0] == "fonts" ? new SMapPageAnswer(200, "application/x-protobuf", []) : NotFound();
    }

    private SMapPmtiles Archive(string partDir) => ArchiveAt(Path.Combine(partDir, "region.pmtiles"));

    private SMapPmtiles ArchiveAt(string file)
    {
        var stamp = file + "|" + System.IO.File.GetLastWriteTimeUtc(file).Ticks;
        lock (archives)
        {
            if (archives.TryGetValue(stamp, out var cached)) return cached;
            // Once the cache holds more than 64 entries it is emptied whole before the new archive
            // is added, so it never exceeds 65.
            if (archives.Count > 64) archives.Clear();
            return archives[stamp] = new SMapPmtiles(file);
        }
    }

    /// <summary>
    /// The header's tile-type byte picks the content type; any other value is served as protobuf
    /// vector data.
    /// </summary>
    private static string TileType(byte t) => t switch
    {
        2 => "image/png",
        3 => "image/jpeg",
        4 => "image/webp",
        5 => "image/avif",
        _ => "application/x-protobuf",
    };

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".json" => "application/json",
        ".png" => "image/png",
        ".pbf" => "application/x-protobuf",
        _ => "application/octet-stream",
    };

    private static SMapPageAnswer NotFound() =>
        new(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
    private static SMapPageAnswer NoContent() => new(204, "application/x-protobuf", []);
}
