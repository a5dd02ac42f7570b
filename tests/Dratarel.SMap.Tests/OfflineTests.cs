/*
 * Builds node data folders holding PMTiles archives of random tiles, serves them from an
 * in-process node and checks offline regions end to end: estimate, download with progress, resume
 * after a cancel, listing, removal, patch refresh, refused input, and serving held tiles to a map
 * page. Region and Options are shared with the node job tests. Because tiles are random bytes,
 * equal bytes prove the right tile came back.
 */
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Entry = Dratarel.SMap.SMapPmtilesPatch.Entry;

namespace Dratarel.SMap.Tests;

public class OfflineTests
{
    /// <summary>
    /// A small box of about 14.3 to 14.5 by 50.0 to 50.1 degrees at zooms 0 to 3, lying within one
    /// tile at each zoom, so whole-region counts here are 4.
    /// </summary>
    internal static readonly SMapOfflineRegion Region = new("prague", new SMapBounds(14.3, 50.0, 14.5, 50.1), 0, 3);

    // The tiles over the region at zooms 0 to 3, as z/x/y.
    static readonly (int Z, int X, int Y)[] Over = [(0, 0, 0), (1, 1, 0), (2, 2, 1), (3, 4, 2)];

    /// <summary>A node data folder: a style, and the tiles written as a PMTiles archive.</summary>
    internal static string Data(IDictionary<(int Z, int X, int Y), byte[]> tiles, string? folder = null)
    {
        // Given an existing folder, the style and archive are overwritten in place, which the
        // patch test uses to change what a running node holds.
        folder ??= Directory.CreateTempSubdirectory("smap-data-").FullName;
        File.WriteAllText(Path.Combine(folder, "style.json"),
            """{"version":8,"sources":{"base":{"type":"vector","url":"https://tiles.invalid/base.json"}},"layers":[{"id":"water","type":"fill","source":"base","source-layer":"water"}]}""");
        Archive(tiles, Path.Combine(folder, "region.pmtiles"));
        return folder;
    }

    /// <summary>The tiles written as a PMTiles archive at <paramref name="path"/>.</summary>
    static void Archive(IDictionary<(int Z, int X, int Y), byte[]> tiles, string path)
    {
        // Entries are sorted by PMTiles tile id, as the directory needs, and the bytes are joined
        // in that same order, so each offset is the sum of the lengths before it; for example,
        // three 100-byte tiles sit at 0, 100 and 200.
        var sorted = tiles.Select(t => (Id: SMapPmtiles.TileId(t.Key.Z, (ulong)t.Key.X, (ulong)t.Key.Y), Bytes: t.Value)).OrderBy(t => t.Id).ToList();
        long offset = 0;
        var entries = sorted.Select(t => { var e = new Entry(t.Id, offset, t.Bytes.Length, 1); offset += t.Bytes.Length; return e; }).ToArray();
        var archive = SMapPmtilesTests.WriteArchive(SMapPmtilesTests.Dir(entries), [], [.. sorted.SelectMany(t => t.Bytes)]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // WriteArchive returns a file path, and moving it with overwrite lets a folder's archive
        // be replaced.
        File.Move(archive, path, true);
    }

    /// <summary>
    /// Random bytes make each tile distinct, so comparing bytes shows which tile was served.
    /// </summary>
    static Dictionary<(int Z, int X, int Y), byte[]> Tiles(int size) => Over.ToDictionary(t => t, _ => RandomNumberGenerator.GetBytes(size));

    /// <summary>
    /// Nearest off keeps requests on the given node, each call gets its own memory store and
    /// offline folder so tests share no state, and key null lets a test use a token instead.
    /// </summary>
    internal static SMapOptions Options(Uri node, string? key = Node.Key) => new()
    {
        BaseUrl = node, Nearest = false, Store = new SMapMemoryStore(), ApiKey = key,
        OfflineDirectory = Directory.CreateTempSubdirectory("smap-offline-").FullName,
    };

    static SMapOffline Offline(Uri node) => new(Options(node));

    /// <summary>
    /// Reads one tile from the region's archive on disk; a tile the archive lacks is expected to
    /// come back null.
    /// </summary>
    static byte[]? Held(SMapOffline offline, (int Z, int X, int Y) t) =>
        new SMapPmtiles(Path.Combine(offline.Directory, Region.Id, "1", "region.pmtiles")).Tile(t.Z, t.X, t.Y);

    /// <summary>
    /// Reports inline on the caller's thread, unlike Progress&lt;T&gt;, which posts to a
    /// synchronization context; the cancel test needs the callback to run while the download is
    /// still going.
    /// </summary>
    sealed class Watch(Action<SMapOfflineProgress> seen) : IProgress<SMapOfflineProgress>
    {
        public void Report(SMapOfflineProgress value) => seen(value);
    }

    [Fact]
    public async Task EstimatesDownloadsWithProgressResumesAfterACancelListsAndRemoves()
    {
        var tiles = Tiles(300_000);
        await using var node = await Node.StartAsync(Data(tiles));
        var offline = Offline(node.Url);
        var estimate = await offline.EstimateAsync(Region);
        // 4 tiles of 300,000 bytes give 1,200,000 bytes.
        Assert.Equal((4, 1_200_000L, true), (estimate.Tiles, estimate.Bytes, estimate.Fits));

        using var cancel = new CancellationTokenSource();
        // Cancels at the first progress that is neither empty nor complete, so the download stops
        // part way.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => offline.DownloadAsync(Region,
            new Watch(p => { if (p.Received > 0 && p.Received < p.Total) cancel.Cancel(); }), cancel.Token));

        var first = new List<SMapOfflineProgress>();
        var info = await offline.DownloadAsync(Region, new Watch(first.Add));
        // The rerun's first report already counts received bytes, which shows it kept what the
        // cancelled run got.
        Assert.True(first[0].Received > 0, "the second try goes on where the first stopped");
        Assert.Equal(first[^1].Total, first[^1].Received);
        Assert.Equal((SMapOfflineState.Ready, 4L), (info.State, info.Tiles));
        Assert.Equal(tiles[(2, 2, 1)], Held(offline, (2, 2, 1)));
        Assert.Equal(["prague"], (await offline.ListAsync()).Select(r => r.Id));

        await offline.RemoveAsync("prague");
        Assert.Null(await offline.GetAsync("prague"));
        // Removing the only region leaves the offline folder empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(offline.Directory));
    }

    [Fact]
    public async Task APatchKeepsTheUnchangedTilesAndARefusedPatchDownloadsInFull()
    {
        var tiles = Tiles(100);
        var data = Data(tiles);
        await using var node = await Node.StartAsync(data);
        var offline = Offline(node.Url);
        await offline.DownloadAsync(Region);

        // Nothing changed: the node says so and the files stay.
        Assert.Equal(SMapOfflineState.Ready, (await offline.RefreshAsync("prague")).State);

        // One tile is changed and one removed, written over the same folder the node serves.
        var changed = new Dictionary<(int, int, int), byte[]>(tiles) { [(1, 1, 0)] = [1, 2, 3] };
        changed.Remove((3, 4, 2));
        Data(changed, data);
        var info = await offline.RefreshAsync("prague");
        // Three tiles remain: the changed one has its new bytes, the unchanged one keeps its old
        // bytes, and the removed one reads as null.
        Assert.Equal(3, info.Tiles);
        Assert.Equal([1, 2, 3], Held(offline, (1, 1, 0)));
        Assert.Equal(tiles[(0, 0, 0)], Held(offline, (0, 0, 0)));
        Assert.Null(Held(offline, (3, 4, 2)));

        // The node no longer knows the version held: the patch is refused and the region comes whole.
        Data(tiles, data);
        // The versions folder is not written by Data; with it deleted, the refresh is expected to
        // download all four tiles again, restoring the original bytes.
        Directory.Delete(Path.Combine(data, "versions"), true);
        Assert.Equal(4, (await offline.RefreshAsync("prague")).Tiles);
        Assert.Equal(tiles[(1, 1, 0)], Held(offline, (1, 1, 0)));
    }

    [Fact]
    public async Task ABrokenDownloadAndARegionFileWithoutItsTilesAreRefused()
    {
        // An address with nothing listening is expected to fail with the Network kind.
        var down = await Assert.ThrowsAsync<SMapException>(() => Offline(Node.Dead()).DownloadAsync(Region));
        Assert.Equal(SMapErrorKind.Network, down.Kind);

        var tar = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the writer is disposed, and Position is
        // reset so Untar reads from the start.
        using (var writer = new TarWriter(tar, leaveOpen: true))
            foreach (var name in new[] { "manifest.json", "style.json" })
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream("{}"u8.ToArray()) });
        tar.Position = 0;
        // A tar with the manifest and style but no region.pmtiles is refused, with a message
        // naming the missing file.
        var missing = Assert.Throws<SMapException>(() => SMapOfflineFiles.Untar(tar, Directory.CreateTempSubdirectory().FullName));
        Assert.Contains("region.pmtiles", missing.Message);
    }

    [Fact]
    public async Task AHeldRegionIsServedToThePageAndTheHostFallsBackToItWhenTheStyleFails()
    {
        var tiles = Tiles(100);
        var data = Data(tiles);
        var stops = Tiles(50);
        // A data layer archive, stored under layers with the layer id as its file name.
        Archive(stops, Path.Combine(data, "layers", "b1.stops.pmtiles"));
        await using var node = await Node.StartAsync(data);
        var offline = Offline(node.Url);
        // Zooms 1 to 3, with a data layer.
        await offline.DownloadAsync(new SMapOfflineRegion(Region.Id, Region.Bounds, 1, 3) { Layers = ["b1.stops"] });
        var server = new SMapOfflineServer(offline);

        // The offline server answers offline URLs directly, without a page, and points the style's
        // base source at the region's local tile URL.
        var style = JsonNode.Parse(server.Answer(new Uri(SMapOfflineServer.StyleUrl("prague"))).Body)!;
        var source = style["sources"]!["base"]!;
        Assert.Equal((SMapOfflineServer.BaseUrl("prague") + "/tiles/{z}/{x}/{y}", 1, 3), ((string?)source["tiles"]![0], (int)source["minzoom"]!, (int)source["maxzoom"]!));
        Assert.Equal(tiles[(1, 1, 0)], server.Answer(new Uri(SMapOfflineServer.BaseUrl("prague") + "/tiles/1/1/0")).Body);
        // Layer tiles come from the layer's own archive, so tile 3/4/2 returns the stops bytes.
        Assert.Equal(stops[(3, 4, 2)], server.Answer(new Uri(SMapOfflineServer.LayerTilesUrl("prague", "b1.stops").Replace("{z}/{x}/{y}", "3/4/2"))).Body);

        var options = Options(node.Url);
        options.OfflineDirectory = offline.Directory;
        // With ready false the page does not announce readiness, so the style error can be posted
        // first.
        var (host, page) = await MapHost.StartAsync(options, ready: false);
        // A 404 style error from the page, which the host is expected to answer by adding a
        // document script that points under /offline/prague/.
        page.PostPageMessage($$"""{"type":"error","message":"style","status":404,"url":"{{node.Url}}v1/styles/light"}""");
        // Polling is needed because the host reacts only after an await of its own.
        await MapHost.WaitFor(() => page.DocumentScripts.Any(s => s.Contains("/offline/prague/")));
        page.PostPageMessage("""{"type":"ready"}""");
        Assert.True(host.IsReady);
        // The page's fetch of an offline tile goes through the host's resource handler and returns
        // the held bytes.
        Assert.Equal(tiles[(2, 2, 1)], page.Fetch(SMapOfflineServer.BaseUrl("prague") + "/tiles/2/2/1")!.Content.ReadAllBytes());
    }
}

static class StreamBytes
{
    /// <summary>
    /// Copies the stream from its current position to the end into memory and returns those bytes.
    /// </summary>
    internal static byte[] ReadAllBytes(this Stream s)
    {
        var copy = new MemoryStream();
        s.CopyTo(copy);
        return copy.ToArray();
    }
}
