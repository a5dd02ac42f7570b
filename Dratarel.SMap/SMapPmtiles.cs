/*
 * Reads a PMTiles v3 archive from a file: the fixed header, the root directory and, through it,
 * leaf directories, all varint-coded as SMapPmtilesPatch writes them. Tile finds a tile by the
 * Hilbert tile id of z/x/y and returns its bytes with the archive's tile compression undone.
 * Each read opens the file anew, so a region can be replaced while the archive is cached.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Dratarel.SMap;

/// <summary>A PMTiles v3 archive on disk, read tile by tile.</summary>
internal sealed class SMapPmtiles
{
    /// <summary>A directory entry; <c>RunLength</c> is 0 for a leaf reference.</summary>
    internal readonly record struct Entry(ulong TileId, long Offset, long Length, long RunLength);

    /// <summary>What the header says of the tiles.</summary>
    internal sealed record Header(byte TileType, int MinZoom, int MaxZoom);

    private readonly string file;
    private readonly long leafOffset, dataOffset;
    private readonly byte internalCompression, tileCompression;
    private readonly IReadOnlyList<Entry> root;
    private readonly Dictionary<long, IReadOnlyList<Entry>> leaves = new();

    internal Header Head { get; }

    internal SMapPmtiles(string file)
    {
        this.file = file;
        byte[] header = Read(0, 127);
        if (header.Length < 127 || Encoding.ASCII.GetString(header, 0, 7) != "PMTiles" || header[7] != 3)
            throw new SMapException(SMapErrorKind.Format, "not a PMTiles v3 archive: " + file, null, 0, null);
        long U(int at) => (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(at));
        leafOffset = U(40);
        dataOffset = U(56);
        internalCompression = header[97];
        tileCompression = header[98];
        Head = new Header(header[99], header[100], header[101]);
        root = Directory(Decompress(Read(U(8), checked((int)U(16))), internalCompression));
    }

    /// <summary>The tile at z/x/y, or <c>null</c> when the archive has none there.</summary>
    internal byte[]? Tile(int z, long x, long y)
    {
        if (z < 0 || z > 26 || x < 0 || y < 0 || x >= 1L << z || y >= 1L << z) return null;
        ulong id = TileId(z, (ulong)x, (ulong)y);
        IReadOnlyList<Entry> directory = root;
        // Leaves may nest a few levels deep; four is more than any writer makes.
        for (int depth = 0; depth < 4; depth++)
        {
            int i = Find(directory, id);
            if (i < 0) return null;
            Entry e = directory[i];
            if (e.RunLength > 0)
                return id - e.TileId < (ulong)e.RunLength
                    ? Decompress(Read(dataOffset + e.Offset, checked((int)e.Length)), tileCompression)
                    : null;
            directory = Leaf(leafOffset + e.Offset, e.Length);
        }
        return null;
    }

    /// <summary>The Hilbert tile id of z/x/y: the tiles of all lower zooms, then the curve's index.</summary>
    internal static ulong TileId(int z, ulong x, ulong y)
    {
        ulong before = ((1UL << (2 * z)) - 1) / 3;
        ulong n = 1UL << z, d = 0;
        for (ulong s = n / 2; s > 0; s /= 2)
        {
            ulong rx = (x & s) > 0 ? 1UL : 0, ry = (y & s) > 0 ? 1UL : 0;
            d += s * s * ((3 * rx) ^ ry);
            if (ry == 0)
            {
                if (rx == 1) { x = n - 1 - x; y = n - 1 - y; }
                (x, y) = (y, x);
            }
        }
        return before + d;
    }

    /// <summary>Undoes a PMTiles compression: 0 and 1 none, 2 gzip, 3 brotli.</summary>
    internal static byte[] Decompress(byte[] bytes, byte compression)
    {
        if (compression <= 1) return bytes;
        using var input = new MemoryStream(bytes, false);
        using Stream stream = compression switch
        {
            2 => new GZipStream(input, CompressionMode.Decompress),
            3 => new BrotliStream(input, CompressionMode.Decompress),
            _ => throw new SMapException(SMapErrorKind.Format, $"PMTiles compression {compression} is not supported", null, 0, null),
        };
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>The entries of a decompressed directory: a count, then ids, runs, lengths and offsets as varints.</summary>
    internal static IReadOnlyList<Entry> Directory(byte[] bytes)
    {
        int at = 0;
        ulong Varint()
        {
            ulong v = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (at >= bytes.Length || shift > 63)
                    throw new SMapException(SMapErrorKind.Format, "a PMTiles directory ends early", null, 0, null);
                byte b = bytes[at++];
                v |= (ulong)(b & 0x7f) << shift;
                if (b < 0x80) return v;
            }
        }
        ulong count = Varint();
        if (count > (ulong)bytes.Length) throw new SMapException(SMapErrorKind.Format, "a PMTiles directory is damaged", null, 0, null);
        var ids = new ulong[count];
        var runs = new long[count];
        var lengths = new long[count];
        ulong last = 0;
        for (ulong i = 0; i < count; i++) ids[i] = last += Varint();
        for (ulong i = 0; i < count; i++) runs[i] = (long)Varint();
        for (ulong i = 0; i < count; i++) lengths[i] = (long)Varint();
        var entries = new Entry[count];
        for (ulong i = 0; i < count; i++)
        {
            ulong offset = Varint();
            // Zero means "right after the previous entry"; any other value is the offset plus one.
            long value = offset == 0 && i > 0 ? entries[i - 1].Offset + entries[i - 1].Length : (long)offset - 1;
            entries[i] = new Entry(ids[i], value, lengths[i], runs[i]);
        }
        return entries;
    }

    // The last entry whose id is at most the one asked for, or -1.
    private static int Find(IReadOnlyList<Entry> entries, ulong id)
    {
        int lo = 0, hi = entries.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (entries[mid].TileId <= id) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }

    private IReadOnlyList<Entry> Leaf(long offset, long length)
    {
        lock (leaves)
        {
            if (leaves.TryGetValue(offset, out var cached)) return cached;
            return leaves[offset] = Directory(Decompress(Read(offset, checked((int)length)), internalCompression));
        }
    }

    private byte[] Read(long offset, int length)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return SMapPmtilesPatch.Reader(stream)(offset, length);
    }
}
