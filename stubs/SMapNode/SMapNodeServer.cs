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
        var archive = new Lazy<SMapPmtiles?>(() => File.Exists(Path.Combine(settings.Data, "region.pmtiles")) ? new SMapPmtiles(Path.Combine(settings.Data, "region.pmtiles")) : null);
        Area Box(IQueryCollection q)
        {
            var b = q["bbox"].ToString().Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            int Zoom(string name, int fallback) => int.TryParse(q[name], out var z) ? z : fallback;
            return new(b[0], b[1], b[2], b[3], Zoom("minzoom", 0), Zoom("maxzoom", archive.Value?.Head.MaxZoom ?? 14));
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
            foreach (var (z, x, y) in box.Tiles())
            {
                tiles++;
                bytes += archive.Value?.Tile(z, x, y)?.Length ?? 0;
            }
            return Results.Json(new JsonObject
            {
                ["tiles"] = tiles, ["bytes"] = bytes, ["max_bytes"] = MaxBytes, ["fits"] = bytes <= MaxBytes, ["allowed"] = true,
            });
        });
        return app;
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
