/*
 * Builds small PMTiles v3 archives byte by byte in temporary files, using directories from the
 * patch writer, and reads tiles back through SMapPmtiles by zoom, column and row. Each entry gives
 * a tile id, an offset into the tile data, a length and a run length. A run length of zero points
 * to a leaf directory instead of a tile.
 */
using System.Buffers.Binary;
using System.Text;
using Entry = Dratarel.SMap.SMapPmtilesPatch.Entry;

namespace Dratarel.SMap.Tests;

public class SMapPmtilesTests
{
    // An archive laid out as PMTiles v3: header, root directory, leaf directories, tile data.
    // Directories are written by SMapPmtilesPatch's own writer, gzip-stored.
    internal static string WriteArchive(byte[] root, byte[] leaves, byte[] data)
    {
        // The 127-byte header holds little-endian 64-bit offsets and lengths for the root,
        // metadata, leaves and tile data. Fields not written stay zero, so the metadata is empty
        // and its offset equals the leaves' offset.
        var head = new byte[127];
        Encoding.ASCII.GetBytes("PMTiles").CopyTo(head, 0);
        head[7] = 3;
        void Put(int at, long v) => BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(at), (ulong)v);
        Put(8, 127);
        Put(16, root.Length);
        Put(24, 127 + root.Length);
        Put(40, 127 + root.Length);
        Put(48, leaves.Length);
        Put(56, 127 + root.Length + leaves.Length);
        Put(64, data.Length);
        head[97] = 2;   // directories: gzip
        head[98] = 1;   // tiles: none
        head[99] = 1;   // mvt
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, [.. head, .. root, .. leaves, .. data]);
        return file;
    }

    internal static byte[] Dir(params Entry[] entries) => SMapPmtilesPatch.GzipStored(SMapPmtilesPatch.WriteDirectory(entries));

    [Fact]
    public void ReadsTilesOfTwoZoomsFromTheRootAndNullForAMissingTile()
    {
        // z0 is tile id 0; at z1, (0,0) is 1, (0,1) is 2, (1,1) is 3 and (1,0) is 4.
        var file = WriteArchive(Dir(new Entry(0, 0, 2, 1), new Entry(1, 2, 3, 1), new Entry(3, 5, 1, 2)), [],
            "z0abcxy"u8.ToArray());
        // Tile data is z0abcxy: tile 0 is bytes 0–1, tile 1 is bytes 2–4, and the run starting at
        // 3 maps tiles 3 and 4 to byte 5; the trailing y is never addressed.
        var archive = new SMapPmtiles(file);

        Assert.Equal(1, archive.Head.TileType);
        Assert.Equal("z0", Encoding.ASCII.GetString(archive.Tile(0, 0, 0)!));
        Assert.Equal("abc", Encoding.ASCII.GetString(archive.Tile(1, 0, 0)!));
        Assert.Null(archive.Tile(1, 0, 1));
        // A run of two: tile ids 3 and 4 share one page.
        Assert.Equal("x", Encoding.ASCII.GetString(archive.Tile(1, 1, 1)!));
        Assert.Equal("x", Encoding.ASCII.GetString(archive.Tile(1, 1, 0)!));
        // z2 starts at tile id 5, which no entry covers, and x = 2 does not exist at z1, so both
        // give null.
        Assert.Null(archive.Tile(2, 0, 0));
        Assert.Null(archive.Tile(1, 2, 0));
    }

    [Fact]
    public void FollowsALeafDirectory()
    {
        var leaf = Dir(new Entry(1, 0, 1, 1), new Entry(2, 1, 1, 1));
        // The root's single entry has run length zero, covers tile ids from 1 and points at the
        // whole leaf, whose entries map ids 1 and 2 to p and q.
        var file = WriteArchive(Dir(new Entry(1, 0, leaf.Length, 0)), leaf, "pq"u8.ToArray());
        var archive = new SMapPmtiles(file);

        Assert.Equal("q", Encoding.ASCII.GetString(archive.Tile(1, 0, 1)!));
        // Tile 0 lies before the root's first entry, so it is missing.
        Assert.Null(archive.Tile(0, 0, 0));
    }

    [Fact]
    public void RefusesAFileThatIsNotAnArchive()
    {
        var file = Path.GetTempFileName();
        // Two hundred zero bytes lack the PMTiles magic and are refused as a format error.
        File.WriteAllBytes(file, new byte[200]);
        Assert.Equal(SMapErrorKind.Format, Assert.Throws<SMapException>(() => new SMapPmtiles(file)).Kind);
    }
}
