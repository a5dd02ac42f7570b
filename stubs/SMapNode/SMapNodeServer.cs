/*
 * Stand-in for the map node server, which cannot be had here: a small working replacement with
 * only the routes and fields that the SDK's callers use. Every answer is computed from the request
 * and from a data folder: style.json (the style every style name serves) and region.pmtiles (the
 * tiles, read through the SDK's own SMapPmtiles). Requests are checked the way the SDK sends them:
 * an X-SMap-Key header or key query in the configured keys, or a bearer token (header or token
 * query) that is one of the keys or an HS256 JWT signed with the configured secret and not expired.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Node;

/// <summary>What a node is started with.</summary>
public sealed record SMapNodeSettings(string Data, IReadOnlyList<string> Keys, string? Secret, IReadOnlyList<string> Nodes)
{
    /// <summary>--data DIR, --key K (repeatable), --secret S, --node URL (repeatable: the deployment's other nodes).</summary>
    public static SMapNodeSettings FromArgs(string[] args)
    {
        string Value(int i) => i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("a value is missing after " + args[i]);
        string data = ".";
        string? secret = null;
        List<string> keys = [], nodes = [];
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data": data = Value(i++); break;
                case "--key": keys.Add(Value(i++)); break;
                case "--secret": secret = Value(i++); break;
                case "--node": nodes.Add(Value(i++)); break;
            }
        }
        return new(data, keys, secret, nodes);
    }
}

public static class SMapNodeServer
{
    public static WebApplication Create(SMapNodeSettings settings, params string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // Read afresh on each request, so the data can change while the node runs.
        SMapPmtiles? Source() => File.Exists(Path.Combine(settings.Data, "region.pmtiles")) ? new SMapPmtiles(Path.Combine(settings.Data, "region.pmtiles")) : null;
        Area Box(IQueryCollection q)
        {
            var b = q["bbox"].ToString().Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            int Zoom(string name, int fallback) => int.TryParse(q[name], out var z) ? z : fallback;
            return new(b[0], b[1], b[2], b[3], Zoom("minzoom", 0), Zoom("maxzoom", Source()?.Head.MaxZoom ?? 14));
        }
        string Self(HttpContext c) => c.Request.Scheme + "://" + c.Request.Host;

        app.MapGet("/v1/ping", () => Results.Text("pong"));
        app.MapGet("/v1/nodes", (HttpContext c) => Results.Json(new JsonObject
        {
            ["nodes"] = new JsonArray([.. new[] { Self(c) }.Concat(settings.Nodes).Distinct().Select(u => (JsonNode)new JsonObject { ["url"] = u })]),
        }));

        // Every other route needs a key or a good token.
        app.Use(async (c, next) =>
        {
            if (c.Request.Path.StartsWithSegments("/v1/ping") || c.Request.Path.StartsWithSegments("/v1/nodes") || Allowed(c, settings))
            {
                await next();
                return;
            }
            c.Response.StatusCode = 401;
            await c.Response.WriteAsJsonAsync(new JsonObject { ["code"] = "UNAUTHORIZED", ["message"] = "a key or a valid token is needed" });
        });

        app.MapGet("/v1/styles/{**name}", (string name) =>
            File.Exists(Path.Combine(settings.Data, "style.json"))
                ? Results.File(Path.GetFullPath(Path.Combine(settings.Data, "style.json")), "application/json")
                : Results.NotFound());
        app.MapGet("/v1/offline/estimate", (HttpContext c) =>
        {
            var box = Box(c.Request.Query);
            long tiles = 0, bytes = 0;
            var archive = Source();
            foreach (var (z, x, y) in box.Tiles())
            {
                tiles++;
                bytes += archive?.Tile(z, x, y)?.Length ?? 0;
            }
            return Results.Json(new JsonObject
            {
                ["tiles"] = tiles, ["bytes"] = bytes, ["max_bytes"] = MaxBytes, ["fits"] = bytes <= MaxBytes, ["allowed"] = true,
            });
        });
        SMapNodePlan.Map(app);

        // Reads CSV (a header with the columns named by lat= and lng=, else lat and lng or lon, each
        // other column a property) and GeoJSON;
        // the other formats the SDK names are refused.
        app.MapPost("/v1/convert", async (HttpRequest r) =>
        {
            var text = await new StreamReader(r.Body).ReadToEndAsync();
            switch (r.Query["from"].ToString())
            {
                case "geojson":
                    return JsonNode.Parse(text) is JsonObject { } fc && fc["type"]?.ToString() == "FeatureCollection"
                        ? Results.Json(fc) : Results.Json(new JsonObject { ["error"] = "not a FeatureCollection" }, statusCode: 422);
                case "csv":
                    var rows = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(l => l.Split(',')).ToList();
                    string? latName = r.Query["lat"], lngName = r.Query["lng"];
                    int lat = Array.IndexOf(rows[0], latName ?? "lat"), lng = lngName is not null ? Array.IndexOf(rows[0], lngName) : Math.Max(Array.IndexOf(rows[0], "lng"), Array.IndexOf(rows[0], "lon"));
                    if (lat < 0 || lng < 0) return Results.Json(new JsonObject { ["error"] = "the CSV has no lat and lng columns" }, statusCode: 422);
                    double N(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                    return Results.Json(new JsonObject
                    {
                        ["type"] = "FeatureCollection",
                        ["features"] = new JsonArray([.. rows.Skip(1).Select(row => (JsonNode)new JsonObject
                        {
                            ["type"] = "Feature",
                            ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(N(row[lng]), N(row[lat])) },
                            ["properties"] = new JsonObject(rows[0].Select((name, i) => (name, i)).Where(c => c.i != lat && c.i != lng)
                                .Select(c => KeyValuePair.Create(c.name, (JsonNode?)row[c.i]))),
                        })]),
                    });
                default:
                    return Results.Json(new JsonObject { ["error"] = "this node reads csv and geojson" }, statusCode: 422);
            }
        });

        // A box as a region file: a tar of manifest.json, style.json, region.pmtiles and the asked
        // data layers the data folder holds (layers/<id>.pmtiles). Each version served is kept
        // under versions/, so a later patch can start from it.
        app.MapGet("/v1/offline/region", (HttpContext c) =>
        {
            var box = Box(c.Request.Query);
            var (version, archiveBytes, count) = Region(box);
            var layers = Layers(box, c.Request.Query["layers"]);
            var tar = Tar(new(layers)
            {
                ["manifest.json"] = Manifest(version, count, c.Request.Query["lang"], layers.Keys),
                ["style.json"] = RegionStyle(),
                ["region.pmtiles"] = archiveBytes,
            });
            return Results.Bytes(tar, "application/x-tar", entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue("\"" + version + "\""), enableRangeProcessing: true);
        });

        // A patch from a version served before: 204 when nothing changed, 409 when that version is
        // unknown. The asked data layers come whole, replacing the region's layers/.
        app.MapGet("/v1/offline/patch", (HttpContext c) =>
        {
            var q = c.Request.Query;
            var box = Box(q);
            var (version, current, count) = Region(box);
            string from = q["from"].ToString(), styleHash = Hash(RegionStyle());
            if (from == version && q["style_hash"] == styleHash) return Results.StatusCode(204);
            var old = Path.Combine(settings.Data, "versions", from + ".pmtiles");
            if (!File.Exists(old)) return Results.Json(new JsonObject { ["code"] = "full_required", ["message"] = "full_required" }, statusCode: 409);
            Dictionary<ulong, byte[]> before = Contents(File.ReadAllBytes(old)), now = Contents(current);
            var changed = new SortedDictionary<ulong, byte[]>(now.Where(t => !before.TryGetValue(t.Key, out var b) || !b.AsSpan().SequenceEqual(t.Value)).ToDictionary());
            var removed = new JsonArray([.. before.Keys.Where(id => !now.ContainsKey(id)).Order().Select(id => (JsonNode)new JsonArray(id, 1))]);
            var layers = Layers(box, q["layers"]);
            var manifest = JsonNode.Parse(Manifest(version, count, q["lang"], layers.Keys))!.AsObject();
            manifest["kind"] = "patch";
            manifest["from_version"] = from;
            manifest["removed"] = removed;
            manifest["archive_file"] = "patch.pmtiles";
            return Results.Bytes(Tar(new(layers)
            {
                ["manifest.json"] = Encoding.UTF8.GetBytes(manifest.ToJsonString()),
                ["style.json"] = RegionStyle(),
                ["patch.pmtiles"] = Pack(changed, Source()!.Head),
            }), "application/x-tar");
        });
        return app;

        (string Version, byte[] Archive, long Tiles) Region(Area box)
        {
            var source = Source() ?? throw new BadHttpRequestException("the node holds no tiles", 404);
            var tiles = Cut(source, box);
            var packed = Pack(tiles, source.Head);
            var version = Hash(packed);
            var kept = Path.Combine(settings.Data, "versions", version + ".pmtiles");
            Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
            if (!File.Exists(kept)) File.WriteAllBytes(kept, packed);
            return (version, packed, tiles.Count);
        }

        // The asked layer ids that the data folder holds, each cut to the box, by their file in the region.
        Dictionary<string, byte[]> Layers(Area box, string? asked)
        {
            var files = new Dictionary<string, byte[]>();
            foreach (var id in (asked ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var name = SMapOfflineFiles.LayerFile(id);
                if (SMapTileSources.IsLayerId(id) && File.Exists(Path.Combine(settings.Data, name)))
                {
                    var source = new SMapPmtiles(Path.Combine(settings.Data, name));
                    files[name] = Pack(Cut(source, box), source.Head);
                }
            }
            return files;
        }

        byte[] Manifest(string version, long tiles, string? language, IEnumerable<string> layers) => Encoding.UTF8.GetBytes(new JsonObject
        {
            ["archive_version"] = version, ["style_hash"] = Hash(RegionStyle()), ["tiles"] = tiles, ["valid_days"] = 30, ["lang"] = language,
            ["layers"] = new JsonArray([.. layers.Select(f => (JsonNode)Path.GetFileNameWithoutExtension(f))]),
        }.ToJsonString());

        // The node's style with its vector sources read from the region's own archive.
        byte[] RegionStyle()
        {
            var style = JsonNode.Parse(File.ReadAllText(Path.Combine(settings.Data, "style.json")))!.AsObject();
            foreach (var (_, source) in style["sources"]?.AsObject() ?? [])
                if (source?["type"]?.ToString() == "vector") source["url"] = "pmtiles://" + SMapOfflineFiles.Placeholder + "/region.pmtiles";
            return Encoding.UTF8.GetBytes(style.ToJsonString());
        }
    }

    /// <summary>The tiles of the archive inside the box, by tile id.</summary>
    static SortedDictionary<ulong, byte[]> Cut(SMapPmtiles source, Area box)
    {
        var tiles = new SortedDictionary<ulong, byte[]>();
        foreach (var (z, x, y) in box.Tiles())
            if (source.Tile(z, x, y) is { } bytes) tiles[SMapPmtiles.TileId(z, (ulong)x, (ulong)y)] = bytes;
        return tiles;
    }

    /// <summary>The zoom of a tile id: the ids of zoom z + 1 start at that zoom's 0/0/0.</summary>
    static int Zoom(ulong id)
    {
        int z = 0;
        while (id >= SMapPmtiles.TileId(z + 1, 0, 0)) z++;
        return z;
    }

    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes))[..16];

    /// <summary>Every tile of an archive, by tile id.</summary>
    static Dictionary<ulong, byte[]> Contents(byte[] bytes)
    {
        var read = SMapPmtilesPatch.Reader(bytes);
        var archive = SMapPmtilesPatch.Read(read);
        return archive.Entries.ToDictionary(e => e.TileId, e => read(archive.DataOffset + e.Offset, (int)e.Length));
    }

    /// <summary>A PMTiles v3 archive of the tiles, laid out as SMapPmtilesPatch lays out a patched one.</summary>
    static byte[] Pack(SortedDictionary<ulong, byte[]> tiles, SMapPmtiles.Header head)
    {
        var entries = new List<SMapPmtilesPatch.Entry>();
        var data = new MemoryStream();
        foreach (var (id, bytes) in tiles)
        {
            entries.Add(new(id, data.Length, bytes.Length, 1));
            data.Write(bytes);
        }
        var (root, leaves) = SMapPmtilesPatch.Directories(entries, 2);
        var header = new byte[127];
        Encoding.ASCII.GetBytes("PMTiles").CopyTo(header, 0);
        header[7] = 3;
        void Put(int at, long value) => System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(at), (ulong)value);
        Put(8, 127);
        Put(16, root.Length);
        Put(24, 127 + root.Length);
        Put(40, 127 + root.Length);
        Put(48, leaves.Length);
        Put(56, 127 + root.Length + leaves.Length);
        Put(64, data.Length);
        Put(72, entries.Count);
        Put(80, entries.Count);
        Put(88, entries.Count);
        header[97] = 2;
        header[98] = 1;
        header[99] = head.TileType;
        // The zooms of the tiles held; ids grow with the zoom.
        header[100] = (byte)(tiles.Count > 0 ? Zoom(tiles.Keys.First()) : head.MinZoom);
        header[101] = (byte)(tiles.Count > 0 ? Zoom(tiles.Keys.Last()) : head.MaxZoom);
        return [.. header, .. root, .. leaves, .. data.ToArray()];
    }

    static byte[] Tar(Dictionary<string, byte[]> files)
    {
        var output = new MemoryStream();
        using (var writer = new System.Formats.Tar.TarWriter(output, leaveOpen: true))
            foreach (var (name, bytes) in files)
                writer.WriteEntry(new System.Formats.Tar.UstarTarEntry(System.Formats.Tar.TarEntryType.RegularFile, name) { DataStream = new MemoryStream(bytes), ModificationTime = DateTimeOffset.UnixEpoch });
        return output.ToArray();
    }

    /// <summary>The largest region file a box may make.</summary>
    const long MaxBytes = 512L << 20;

    /// <summary>A region box as the SDK asks for it: bbox=w,s,e,n, minzoom and maxzoom (the archive's own when left out).</summary>
    internal sealed record Area(double West, double South, double East, double North, int MinZoom, int MaxZoom)
    {
        internal IEnumerable<(int Z, long X, long Y)> Tiles()
        {
            for (int z = MinZoom; z <= MaxZoom; z++)
            {
                long x0 = X(West, z), x1 = X(East, z), y0 = Y(North, z), y1 = Y(South, z);
                for (long x = x0; x <= x1; x++)
                    for (long y = y0; y <= y1; y++)
                        yield return (z, x, y);
            }
        }

        static long X(double lng, int z) => Math.Clamp((long)Math.Floor((lng + 180) / 360 * (1L << z)), 0, (1L << z) - 1);

        static long Y(double lat, int z)
        {
            double r = Math.Clamp(lat, -85.0511, 85.0511) * Math.PI / 180;
            return Math.Clamp((long)Math.Floor((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * (1L << z)), 0, (1L << z) - 1);
        }
    }

    internal static bool Allowed(HttpContext c, SMapNodeSettings settings)
    {
        string? key = c.Request.Headers["X-SMap-Key"].FirstOrDefault() ?? c.Request.Query["key"].FirstOrDefault();
        if (key is not null && settings.Keys.Contains(key)) return true;
        string? auth = c.Request.Headers.Authorization.FirstOrDefault();
        string? token = auth?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? auth[7..] : c.Request.Query["token"].FirstOrDefault();
        return token is not null && (settings.Keys.Contains(token) || Signed(token, settings.Secret));
    }

    /// <summary>An HS256 JWT signed with the secret whose exp is still ahead.</summary>
    internal static bool Signed(string token, string? secret)
    {
        var parts = token.Split('.');
        if (secret is null || parts.Length != 3) return false;
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        var sig = Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(parts[2]))
            && SMapToken.Expiry(token) is { } expiry && expiry > DateTimeOffset.UtcNow;
    }
}
