namespace Dratarel.SMap;

using System.Reflection;
using System.IO;

/// <summary>
/// Serves the sMap plan editor HTML/JS/CSS under a synthetic
/// https://smap-app.example/ origin.
/// </summary>
public static class SMapPage
{
    /// <summary>
    /// Requests are matched on this host alone, so the page and its images share one origin and
    /// never reach a real server.
    /// </summary>
    public const string Host = "smap-app.example";
    public const string Origin = "https://" + Host;
    public const string Filter = Origin + "/*";
    public static readonly Uri PageUrl = new(Origin + "/index.html");

    /// <summary>
    /// The name is escaped so spaces, slashes or other reserved characters stay inside one path
    /// segment; Answer unescapes it back to the dictionary key.
    /// </summary>
    public static string ImageUrl(string name) => Origin + "/image/" + Uri.EscapeDataString(name);

    public static readonly IReadOnlyList<string> Files =
    [
        "index.html", "bridge.js", "bridge-interop.js", "bridge-native.js",
        "smap-three.js", "smap-three.LICENSE", "smap.js", "smap.css",
        "vendor-licenses.txt", "SOURCE.txt",
    ];

    public static bool IsPage(Uri url) => url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps &&
        string.Equals(url.Host, Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only https on the default port of Host is served. "/" or an empty path maps to index.html,
    /// "/image/x" to the images dictionary, and anything else to a flat embedded file; every miss
    /// is a 404.
    /// </summary>
    public static SMapPageAnswer Answer(Uri url, IReadOnlyDictionary<string, byte[]>? images = null)
    {
        if (!IsPage(url) || !url.IsDefaultPort) return NotFound();
        var path = url.AbsolutePath;
        if (path.StartsWith("/image/", StringComparison.Ordinal))
        {
            // The key is the unescaped rest of the path, so "/image/a%20b.png" looks up "a b.png".
            var name = Uri.UnescapeDataString(path["/image/".Length..]);
            return images != null && images.TryGetValue(name, out var b)
                ? new SMapPageAnswer(200, SMapGapCommands.ImageType(b), b)
                : NotFound();
        }
        var file = path == "/" || path.Length == 0 ? "index.html" : Uri.UnescapeDataString(path[1..]);
        // Names are checked after unescaping, so "%2F" cannot reach a nested resource name and "."
        // or ".." prefixes are refused.
        if (file.Contains('/') || file.Contains('\\') || file.StartsWith(".", StringComparison.Ordinal)) return NotFound();
        var data = Read(file);
        if (data is null) return NotFound();
        // "smap-three.LICENSE" yields the extension "LICENSE", which is why Types has that key;
        // unknown extensions fall back to octet-stream.
        var ext = Path.GetExtension(file).TrimStart('.');
        return new SMapPageAnswer(200, Types.TryGetValue(ext, out var t) ? t : "application/octet-stream", data);
    }

    /// <summary>
    /// Loads an embedded resource named ResourcePrefix plus file and keeps its bytes for the life
    /// of the process. A missing resource returns null and is not cached, so it is looked up again
    /// next time.
    /// </summary>
    public static byte[]? Read(string file)
    {
        // The lock covers both the lookup and the load, so concurrent first requests read the
        // stream only once.
        lock (Cache)
        {
            if (Cache.TryGetValue(file, out var cached)) return cached;
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + file);
            if (stream is null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var data = ms.ToArray();
            Cache[file] = data;
            return data;
        }
    }

    const string ResourcePrefix = "SMap.Web.";
    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["html"] = "text/html; charset=utf-8", ["js"] = "text/javascript; charset=utf-8",
        ["css"] = "text/css; charset=utf-8", ["txt"] = "text/plain; charset=utf-8",
        ["LICENSE"] = "text/plain; charset=utf-8", ["json"] = "application/json",
    };
    static readonly Dictionary<string, byte[]> Cache = new(StringComparer.Ordinal);
    private static SMapPageAnswer NotFound() => new(404, "text/plain; charset=utf-8", "Not found"u8.ToArray());
}
