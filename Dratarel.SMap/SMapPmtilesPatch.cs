using System.Buffers.Binary;
using System.Text;

namespace Dratarel.SMap;

/// <summary>
/// Apply a patch archive to a PMTiles archive by rewriting its directories only. Tile pages keep
/// their bytes. Old entries whose tile id the patch replaces are dropped, and so are those inside a
/// removed range. Every other entry keeps its page, and the patch's entries are added.
/// </summary>
internal static class SMapPmtilesPatch
{
    /// <summary>A directory entry; <c>RunLength</c> is 0 for a leaf reference, else a shared run.</summary>
    internal readonly record struct Entry(ulong TileId, long Offset, long Length, long RunLength);

    /// <summary>A directory and the tiles it describes.</summary>
    internal sealed record Archive(
        byte[] HeaderBytes, long RootOffset, long RootLength, long MetadataOffset, long MetadataLength,
        long LeafOffset, long LeafLength, long DataOffset, byte InternalCompression, byte[] Metadata,
        IReadOnlyList<Entry> Entries);

    /// <summary>One run of bytes in an output archive: either from the old archive or from the patch file.</summary>
    internal readonly record struct Content(bool FromPatch, long Offset, long Length);

    /// <summary>What the rewritten archive's fixed-size parts are made of, and what the tiles part holds.</summary>
    internal sealed record Plan(
        byte[] Prefix, IReadOnlyList<Content> Contents, long Tiles, long DataLength,
        long OldDataOffset, long PatchDataOffset);

    private static uint[]? crcTable;
    /// <summary>The length the writer gives the header — fixed, so offsets can be stated up front.</summary>
    private static int HeaderBytes => SMapTileSources.Int("pmtiles", "headerBytes");
    private static int RootMax => SMapTileSources.Int("pmtiles", "rootMax");
    private static int LeafEntries => SMapTileSources.Int("pmtiles", "leafEntries");

    /// <summary>CRC-32, as gzip and PMTiles expect.</summary>
    internal static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        // The shared table is read once, so one published by another thread meanwhile is not
        // mistaken for this call's own.
        uint[]? table = crcTable;
        if (table is null)
        {
            table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            crcTable = table;
        }
        uint crc = 0xffffffff;
        foreach (byte b in bytes) crc = table[(crc ^ b) & 0xff] ^ (crc >> 8);
        return crc ^ 0xffffffff;
    }

    /// <summary>
    /// A gzip stream of stored (uncompressed) DEFLATE blocks, used for the directories written by a patch.
    /// </summary>
    internal static byte[] GzipStored(ReadOnlySpan<byte> bytes)
    {
        int blocks = Math.Max(1, (bytes.Length + 0xffff - 1) / 0xffff);
        byte[] output = new byte[10 + bytes.Length + (blocks * 5) + 8];
        ReadOnlySpan<byte> header = [ 0x1f, 0x8b, 0x08, 0, 0, 0, 0, 0, 0, 0xff ];
        header.CopyTo(output);
        int at = 10;
        for (int i = 0; i < blocks; i++)
        {
            int from = i * 0xffff;
            int length = Math.Min(0xffff, bytes.Length - from);
            output[at++] = (byte)(i == blocks - 1 ? 1 : 0);
            output[at++] = (byte)(length & 0xff);
            output[at++] = (byte)(length >> 8);
            output[at++] = (byte)(~length & 0xff);
            output[at++] = (byte)((~length >> 8) & 0xff);
            bytes.Slice(from, length).CopyTo(output.AsSpan(at));
            at += length;
        }
        uint crc = Crc32(bytes);
        uint count = (uint)bytes.Length;
        for (int i = 0; i < 4; i++) output[at++] = (byte)(crc >> (8 * i));
        for (int i = 0; i < 4; i++) output[at++] = (byte)(count >> (8 * i));
        return output;
    }

    /// <summary>Compress what is about to be written, as the header names it.</summary>
    private static byte[] Compress(byte[] bytes, byte compression) => compression switch
    {
        <= 1 => bytes,
        2 => GzipStored(bytes),
        _ => throw new SMapException(SMapErrorKind.Format, $"PMTiles compression {compression} is not supported", null, 0, null),
    };

    /// <summary>A directory in the directory format: counts as varints, entries as delta-coded ids.</summary>
    private static void Varint(List<byte> o, ulong v) { while (v >= 0x80) { o.Add((byte)(v % 0x80 + 0x80)); v /= 0x80; } o.Add((byte)v); }

    internal static byte[] WriteDirectory(IReadOnlyList<Entry> entries)
    {
        List<byte> o = [];
        Varint(o, (ulong)entries.Count);
        ulong last = 0;
        foreach (Entry entry in entries) { Varint(o, entry.TileId - last); last = entry.TileId; }
        foreach (Entry entry in entries) Varint(o, (ulong)entry.RunLength);
        foreach (Entry entry in entries) Varint(o, (ulong)entry.Length);
        for (int i = 0; i < entries.Count; i++)
        {
            // A zero offset stands for "right after the previous entry" — the packer lays entries out
            // contiguously, and on a file where most tiles survive that nearly always holds, so the
            // deltas stay small varints instead of growing to four bytes.
            if (i > 0 && entries[i].Offset == entries[i - 1].Offset + entries[i - 1].Length) { o.Add(0); continue; }
            Varint(o, (ulong)(entries[i].Offset + 1));
        }
        return [.. o];
    }

    /// <summary>
    /// The root directory and, when even that does not fit the header's page, one level of leaves
    /// referenced from it. Returns root compressed and the leaf region compressed.
    /// </summary>
    internal static (byte[] Root, byte[] Leaves) Directories(IReadOnlyList<Entry> entries, byte compression)
    {
        byte[] root = Compress(WriteDirectory(entries), compression);
        if (HeaderBytes + root.Length <= RootMax) return (root, []);
        int perLeaf = LeafEntries;
        while (true)
        {
            MemoryStream leaves = new();
            List<Entry> references = [];
            for (int i = 0; i < entries.Count; i += perLeaf)
            {
                byte[] leaf = Compress(WriteDirectory([.. entries.Skip(i).Take(perLeaf)]), compression);
                references.Add(new Entry(entries[i].TileId, leaves.Length, leaf.Length, 0));
                leaves.Write(leaf);
            }
            root = Compress(WriteDirectory(references), compression);
            if (HeaderBytes + root.Length <= RootMax) return (root, leaves.ToArray());
            perLeaf *= 2;
        }
    }

    /// <summary>Parse an archive's header and directory, reading it through <paramref name="read"/>.</summary>
    internal static Archive Read(Func<long, int, byte[]> read)
    {
        byte[] header = read(0, HeaderBytes);
        if (header.Length < HeaderBytes || Encoding.ASCII.GetString(header, 0, 7) != "PMTiles")
            throw new SMapException(SMapErrorKind.Format, "not a PMTiles archive", null, 0, null);
        byte compression = header[97];
        List<Entry> entries = [];
        long U(int at) => (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(at));
        long addressed = U(72);
        long limit = Math.Min(addressed > 0 ? addressed : long.MaxValue, Array.MaxLength);
        void Walk(long offset, long length, int depth)
        {
            if (length == 0) return;
            if (length > int.MaxValue) throw new SMapException(SMapErrorKind.Format, "a PMTiles directory is too large", null, 0, null);
            byte[] bytes = SMapPmtiles.Decompress(read(offset, (int)length), compression);
            foreach (SMapPmtiles.Entry entry in SMapPmtiles.Directory(bytes))
            {
                if (entry.RunLength == 0)
                {
                    if (depth > 3) throw new SMapException(SMapErrorKind.Format, "PMTiles directories nest too deep", null, 0, null);
                    Walk(U(40) + entry.Offset, entry.Length, depth + 1);
                }
                else
                {
                    if (entry.RunLength > limit - entries.Count)
                        throw new SMapException(SMapErrorKind.Format, "a PMTiles directory addresses too many tiles", null, 0, null);
                    for (long run = 0; run < entry.RunLength; run++)
                        entries.Add(new Entry(entry.TileId + (ulong)run, entry.Offset, entry.Length, 1));
                }
            }
        }
        Walk(U(8), U(16), 0);
        if (U(32) < 0 || U(32) > int.MaxValue) throw new SMapException(SMapErrorKind.Format, "PMTiles metadata is too large", null, 0, null);
        byte[] metadata = U(32) > 0 ? read(U(24), (int)U(32)) : [];
        entries.Sort((a, b) => a.TileId.CompareTo(b.TileId));
        return new Archive(header, U(8), U(16), U(24), U(32), U(40), U(48), U(56), compression, metadata, entries);
    }

    internal static Func<long, int, byte[]> Reader(byte[] bytes) => (o, l) =>
        bytes.AsSpan((int)o, Math.Min(l, (int)Math.Max(0L, bytes.Length - o))).ToArray();

    internal static Func<long, int, byte[]> Reader(Stream s) => (o, l) =>
    {
        s.Seek(o, SeekOrigin.Begin);
        l = (int)Math.Min(l, Math.Max(0L, s.Length - o));
        byte[] buffer = new byte[l];
        int filled = 0;
        while (filled < l) { int n = s.Read(buffer, filled, l - filled); if (n <= 0) break; filled += n; }
        return filled == l ? buffer : buffer.AsSpan(0, filled).ToArray();
    };

    /// <summary>The file a patch turns an archive into, as byte runs over the two inputs.</summary>
    internal static Plan PatchPlan(Archive old, Archive patch, IEnumerable<(ulong From, ulong To)> removed)
    {
        var ranges = removed.Select((r, i) => (r, i)).OrderBy(x => x.r.From).ThenBy(x => x.i).Select(x => x.r).ToList();
        HashSet<ulong> changed = [.. patch.Entries.Select(e => e.TileId)];
        List<(ulong TileId, bool FromPatch, long Offset, long Length)> survivors = [];
        foreach (Entry entry in old.Entries)
            if (!changed.Contains(entry.TileId) && !SMapTileSources.InRanges(ranges, entry.TileId))
                survivors.Add((entry.TileId, false, entry.Offset, entry.Length));
        foreach (Entry entry in patch.Entries) survivors.Add((entry.TileId, true, entry.Offset, entry.Length));
        survivors.Sort((a, b) => a.TileId.CompareTo(b.TileId));
        // Pages repeat, and the output shares them like the input did: an alias is just another
        // entry with the same offset.
        Dictionary<(bool FromPatch, long Offset, long Length), long> seen = [];
        List<Content> contents = [];
        long data = 0;
        Entry[] next = new Entry[survivors.Count];
        for (int i = 0; i < survivors.Count; i++)
        {
            var (tileId, fromPatch, offset, length) = survivors[i];
            if (!seen.TryGetValue((fromPatch, offset, length), out long placed))
            {
                placed = data;
                seen[(fromPatch, offset, length)] = placed;
                contents.Add(new Content(fromPatch, offset, length));
                data += length;
            }
            next[i] = new Entry(tileId, placed, length, 1);
        }
        (byte[] root, byte[] leaves) = Directories(next, old.InternalCompression);
        byte[] metadata = old.Metadata;
        byte[] head = old.HeaderBytes.AsSpan(0, HeaderBytes).ToArray();
        void Put(int at, long value) => BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(at), (ulong)value);
        long rootOffset = HeaderBytes;
        long metadataOffset = rootOffset + root.Length;
        long leafOffset = metadataOffset + metadata.Length;
        long dataOffset = leafOffset + leaves.Length;
        Put(8, rootOffset);
        Put(16, root.Length);
        Put(24, metadataOffset);
        Put(32, metadata.Length);
        Put(40, leafOffset);
        Put(48, leaves.Length);
        Put(56, dataOffset);
        Put(64, data);
        Put(72, next.Length);
        Put(80, next.Length);
        Put(88, contents.Count);
        byte[] prefix = new byte[dataOffset];
        head.CopyTo(prefix, 0);
        root.CopyTo(prefix, rootOffset);
        metadata.CopyTo(prefix, metadataOffset);
        leaves.CopyTo(prefix, leafOffset);
        return new Plan(prefix, contents, next.Length, data, old.DataOffset, patch.DataOffset);
    }

    /// <summary>Write a plan, fetching tile pages from the old archive or from the patch.</summary>
    internal static void Write(Plan plan, Stream oldArchive, Stream patchArchive, Stream output)
    {
        output.Write(plan.Prefix);
        byte[] buffer = new byte[256 * 1024];
        (bool fromPatch, long from, long to)? run = null;
        void Flush()
        {
            if (run is null) return;
            var (fromPatch, from, to) = run.Value;
            Stream source = fromPatch ? patchArchive : oldArchive;
            source.Seek(from, SeekOrigin.Begin);
            long left = to - from;
            while (left > 0)
            {
                int n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0) throw new SMapException(SMapErrorKind.Format, "a PMTiles archive ends early", null, 0, null);
                output.Write(buffer, 0, n);
                left -= n;
            }
        }
        foreach (Content content in plan.Contents)
        {
            long from = (content.FromPatch ? plan.PatchDataOffset : plan.OldDataOffset) + content.Offset;
            if (run is { } r && r.fromPatch == content.FromPatch && r.to == from) { run = (r.fromPatch, r.from, r.to + content.Length); continue; }
            Flush();
            run = (content.FromPatch, from, from + content.Length);
        }
        Flush();
    }

    internal static long PatchFile(string oldPath, string patchPath, IEnumerable<(ulong From, ulong To)> removed, string outputPath)
    {
        using FileStream old = new(oldPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.RandomAccess);
        using FileStream patch = new(patchPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.RandomAccess);
        Plan plan = PatchPlan(Read(Reader(old)), Read(Reader(patch)), removed);
        using FileStream output = new(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Write(plan, old, patch, output);
        return plan.Tiles;
    }

    internal static (byte[] Bytes, long Tiles) PatchBytes(byte[] oldBytes, byte[] patchBytes, IEnumerable<(ulong From, ulong To)> removed)
    {
        Plan plan = PatchPlan(Read(Reader(oldBytes)), Read(Reader(patchBytes)), removed);
        using MemoryStream output = new();
        Write(plan, new MemoryStream(oldBytes, false), new MemoryStream(patchBytes, false), output);
        return (output.ToArray(), plan.Tiles);
    }
}
