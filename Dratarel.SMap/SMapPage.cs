/*
 * Serves the view's built-in page from resources embedded in the assembly, under a fixed https
 * origin. Answer checks the origin, serves named images from a caller-supplied map, and otherwise
 * maps the path to one flat resource name. Read loads and caches those resources; Types maps file
 * extensions to content types.
 */
using System.Reflection;

namespace Dratarel.SMap;

/// <summary>The embedded surface the view navigates itself to.</summary>
/// <remarks>
/// <para>
/// Everything the page is built from ships inside the assembly and answers
/// from <c>smap-app.example</c>.
/// </para>
/// </remarks>
public static class SMapPage
{
    public const string Host = "smap-app.example";
    public const string Origin = "https://smap-app.example";

    /// <summary>The request filter for the page's origin.</summary>
    public const string Filter = "https://smap-app.example/*";

    public static readonly Uri PageUrl = new(Origin + "/index.html");

    public static string ImageUrl(string name) =>
        Origin + "/image/" + Uri.EscapeDataString(name);

    /// <summary>
    /// Only absolute https URLs on this host count; the host comparison ignores case.
    /// </summary>
    public static bool IsPage(Uri url) =>
        url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps
        && string.Equals(url.Host, Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The answer for a <c>smap-app.example</c> request; anything else, or a
    /// file that is not there, is a <c>404</c>.
    /// </summary>
    public static SMapPageAnswer Answer(
        Uri url, IReadOnlyDictionary<string, byte[]>? images = null)
    {
        // A non-default port is refused, so only plain https on 443 is served.
        if (!IsPage(url) || !url.IsDefaultPort) return NotFound();

        var path = url.AbsolutePath;
        if (path.StartsWith("/image/", StringComparison.Ordinal))
        {
            // An image name is unescaped and looked up exactly, and its content type is derived
            // from the stored bytes.
            var key = Uri.UnescapeDataString(path["/image/".Length..]);
            return images != null && images.TryGetValue(key, out var png)
                ? new(200, SMapPageJson.ImageType(png), png) : NotFound();
        }

        // The root path serves index.html.
        var file = path is "/" or "" ? "index.html" : Uri.UnescapeDataString(path[1..]);
        // Only flat names are served; subpaths and dot-leading names such as ".env" are a 404.
        if (file.Contains('/') || file.Contains('\\') || file.StartsWith(".", StringComparison.Ordinal))
            return NotFound();
        var body = Read(file);
        if (body == null) return NotFound();
        var extension = Path.GetExtension(file).TrimStart('.');
        return new(200, Types.TryGetValue(extension, out var type) ? type : "application/octet-stream", body);
    }

    public static readonly IReadOnlyList<string> Files =
    [
        "index.html", "bridge.js", "bridge-interop.js", "bridge-native.js",
        "smap-three.js", "smap-three.LICENSE", "smap.js", "smap.css",
        "vendor-licenses.txt", "SOURCE.txt",
    ];

    public static byte[]? Read(string file)
    {
        lock (Cache)
        {
            // The lock covers lookup and load, so each resource is read from the assembly at most
            // once. A missing one is not cached and is looked up again on the next request.
            if (Cache.TryGetValue(file, out var cached)) return cached;
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ResourcePrefix + file);
            if (stream == null) return null;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var body = buffer.ToArray();
            Cache[file] = body;
            return body;
        }
    }

    /// <summary>
    /// Keys are extensions without the dot, which lets the extensionless-looking
    /// "smap-three.LICENSE" be served as text.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["html"] = "text/html; charset=utf-8",
        ["js"] = "text/javascript; charset=utf-8",
        ["css"] = "text/css; charset=utf-8",
        ["txt"] = "text/plain; charset=utf-8",
        ["LICENSE"] = "text/plain; charset=utf-8",
        ["json"] = "application/json",
    };

    private static readonly Dictionary<string, byte[]> Cache = new(StringComparer.Ordinal);

    private static SMapPageAnswer NotFound() =>
        new(404, "text/plain; charset=utf-8", System.Text.Encoding.UTF8.GetBytes("Not found"));

    /// <summary>
    /// Prepended to the file name to form the manifest resource name, for example
    /// "SMap.Web.index.html".
    /// </summary>
    private const string ResourcePrefix = "SMap.Web.";
}
