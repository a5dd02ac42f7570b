using System.Diagnostics;
using System.Text.Json;

namespace Dratarel.SMap;

/// <summary>Picks the closest SMap node to a user and remembers the choice.</summary>
public sealed class SMapNodeSelector
{
    /// How long "the nearest node" is believed before being measured again.
    public static readonly TimeSpan RememberFor = TimeSpan.FromHours(1);

    /// How long the list of nodes seen last is believed, so the second visit answers at once.
    public static readonly TimeSpan KeepListFor = TimeSpan.FromDays(30);

    /// <summary>How long a node is asked for the list.</summary>
    public static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(2);

    /// How long each node has to answer a ping.
    public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(1.5);

    private readonly string baseUrl;
    private readonly List<string> seeds;
    private readonly SMapHttp http;
    private readonly IReadOnlyDictionary<string, string> headers;
    private readonly ISMapKeyValueStore store;
    private readonly bool nearest;
    private readonly Func<DateTimeOffset> now;
    private readonly SMapNodeHosts hosts;
    private readonly object gate = new();

    /// The order by which this client tries its nodes. `null` until it is known.
    private List<string>? order;

    /// Whether `order` is a measured answer, and so worth writing down again whenever something is demoted.
    private bool orderFromList = true;

    /// Set while the node list is being measured, so parallel readings share one answer instead of editing the order against each other.
    private Task<List<string>>? picking;

    /// Creates one from the base URL and the extra nodes to try first.
    /// `nearest` off sends every request to the base URL.
    public SMapNodeSelector(
        Uri baseUrl,
        IEnumerable<Uri>? seeds = null,
        HttpMessageHandler? handler = null,
        ISMapKeyValueStore? store = null,
        bool nearest = true,
        IReadOnlyDictionary<string, string>? headers = null,
        Func<DateTimeOffset>? now = null,
        SMapNodeHosts? hosts = null)
    {
        this.baseUrl = Trim(baseUrl);
        this.seeds = Unique((seeds ?? Array.Empty<Uri>()).Select(Trim));
        this.hosts = hosts ?? SMapNodeHosts.Shared;
        // The base URL and seeds are registered with the shared host set before any request, since
        // SMapHttp is built on that set.
        this.hosts.Add(new[] { this.baseUrl }.Concat(this.seeds));
        http = new SMapHttp(handler, this.hosts);
        this.headers = headers ?? new Dictionary<string, string>();
        this.store = store ?? SMapFileStore.Default;
        this.nearest = nearest;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The service every request goes to when none is closer.</summary>
    public Uri BaseUrl => new(baseUrl);

    /// <summary>The nodes this client holds before anything has been discovered. Empty by default.</summary>
    public IReadOnlyList<Uri> Seeds => [.. seeds.Select(s => new Uri(s))];

    /// Store key for the measured order of nodes.
    private string StoreKey => "smap.nodes:" + baseUrl;

    /// Store key for the node list last read from a node.
    private string ListKey => "smap.nodelist:" + baseUrl;

    /// <summary>Every node this client knows, nearest first, the base URL always included.</summary>
    public async Task<IReadOnlyList<Uri>> NodesAsync() => [.. (await NodeStrings().ConfigureAwait(false)).Select(s => new Uri(s))];

    /// <summary>The node closest to this client, measuring once and remembering the answer.
    /// Falls back to the base URL when no node is known.</summary>
    public async Task<Uri> NearestNodeAsync()
    {
        var urls = await NodeStrings().ConfigureAwait(false);
        return new(urls.Count > 0 ? urls[0] : baseUrl);
    }

    /// Every URL this client will try, one node each, in the order it wants them tried.
    internal Task<List<string>> NodeStrings()
    {
        lock (gate)
        {
            // A copy is handed out so callers cannot change the order that Demote edits under the
            // lock.
            if (order is not null) return Task.FromResult(order.ToList());
            // With nearest off, the order is the base URL alone and nothing is read from or
            // written to the store.
            if (!nearest) { order = [baseUrl]; return Task.FromResult(order.ToList()); }
            if (Load(StoreKey, RememberFor) is { } urls)
            {
                order = urls;
                orderFromList = true;
                return Task.FromResult(urls.ToList());
            }
            // Concurrent callers during a measurement all await this one task; it is cleared in
            // Pick once the order is set.
            return picking ??= Task.Run(Pick);
        }
    }

    /// Measures the node list, pings the nodes in it, and remembers what it learned.
    /// One per client at a time.
    private async Task<List<string>> Pick()
    {
        List<string> kept;
        // A node list older than KeepListFor is ignored, so it falls back to the seeds alone.
        lock (gate) kept = Load(ListKey, KeepListFor) ?? [];
        hosts.Add(kept);
        var (urls, asked) = await Measure(kept).ConfigureAwait(false);
        lock (gate)
        {
            order = urls;
            // When no node gave a list, the order came from seeds or the stale list, so it is kept
            // in memory but never written to the store, not even on Demote.
            orderFromList = asked is not null;
            picking = null;
            if (asked is not null)
            {
                // An empty list from a node is not written, so it cannot overwrite a remembered
                // non-empty one.
                if (asked.Count > 0) Write(asked, ListKey);
                Write(urls, StoreKey);
            }
            return urls.ToList();
        }
    }

    /// <summary>Puts a node that just failed to the back of the line.</summary>
    public void Demote(Uri url)
    {
        var u = Trim(url);
        lock (gate)
        {
            // With fewer than two nodes, moving one to the back changes nothing.
            if (order is null || order.Count < 2) return;
            var i = order.IndexOf(u);
            // Unknown URLs are ignored rather than appended.
            if (i < 0) return;
            order.RemoveAt(i);
            order.Add(u);
            if (orderFromList) Write(order, StoreKey);
        }
    }

    /// Forgets any measurement, so the nearest node is measured again on the next request.
    public void Reset()
    {
        lock (gate)
        {
            order = null;
            // Clears only the measured order; the node list under ListKey stays, so the next
            // measurement still knows where to ask.
            store.Set(StoreKey, null);
        }
    }

    /// Every node this client knows of, the base URL itself excluded: the remembered node list and its own seeds.
    public IReadOnlyList<Uri> KnownNodes()
    {
        lock (gate)
        {
            return Unique([.. Load(ListKey, KeepListFor) ?? [], .. seeds])
                .Where(u => u != baseUrl)
                .Select(u => new Uri(u))
                .ToList();
        }
    }

    /// Reads the node list from the base URL or the first known node that gives one, then orders the nodes by ping.
    internal async Task<(List<string> Urls, List<string>? Asked)> Measure(List<string> kept)
    {
        var known = Unique(kept.Concat(seeds)).Where(u => u != baseUrl).ToList();
        List<string>? asked = null;
        // The base URL is asked first; the first node that returns a readable list wins and the
        // rest are not asked.
        foreach (var from in new[] { baseUrl }.Concat(known))
        {
            if (await ReadList(from).ConfigureAwait(false) is not { } read) continue;
            hosts.Add(read);
            asked = read;
            break;
        }
        var source = asked ?? known;
        // With no list and no known nodes, nothing is pinged and the order is just the base URL.
        var urls = source.Count > 0 ? await Order(source).ConfigureAwait(false) : new List<string> { baseUrl };
        return (urls, asked);
    }

    /// One node's own account of the deployment, or nothing when it cannot be had.
    internal async Task<List<string>?> ReadList(string source)
    {
        try
        {
            var (status, body) = await http.GetAsync(new Uri(source + "/v1/nodes"), ListTimeout, headers).ConfigureAwait(false);
            // Any non-2xx answer counts as no list, the same as a timeout or bad JSON.
            if (status is < 200 or >= 300) return null;
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("nodes", out var list)
                || list.ValueKind != JsonValueKind.Array) return null;
            var urls = new List<string>();
            foreach (var node in list.EnumerateArray())
            {
                // Entries that are not objects with an absolute http or https "url" string are
                // skipped, not fatal.
                if (node.ValueKind == JsonValueKind.Object
                    && node.TryGetProperty("url", out var url)
                    && url.ValueKind == JsonValueKind.String
                    && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var parsed)
                    && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
                    urls.Add(Trim(parsed));
            }
            return Unique(urls);
        }
        catch (Exception e) when (e is SMapException or JsonException)
        {
            return null;
        }
    }

    /// Pings each node in parallel and sorts them by response time, keeping the given order among equals.
    /// Nodes that do not answer go last, and the base URL is always included.
    internal async Task<List<string>> Order(List<string> list)
    {
        var ordered = (await Task.WhenAll(list.Select(async (url, i) =>
        {
            var watch = Stopwatch.StartNew();
            try
            {
                var (status, _) = await http.GetAsync(new Uri(url + "/v1/ping"), PingTimeout, headers).ConfigureAwait(false);
                // Elapsed time covers the whole request, including connection setup, and is taken
                // only for 2xx answers; other statuses sort like a timeout.
                return (Index: i, Url: url, Seconds: status is >= 200 and < 300 ? watch.Elapsed.TotalSeconds : (double?)null);
            }
            catch (SMapException)
            {
                return (Index: i, Url: url, Seconds: (double?)null);
            }
        })).ConfigureAwait(false))
            .OrderBy(n => n.Seconds ?? double.PositiveInfinity)
            .ThenBy(n => n.Index)
            .Select(n => n.Url)
            .ToList();
        // The base URL is appended last when the node list omits it, so it is always a fallback.
        if (!ordered.Contains(baseUrl)) ordered.Add(baseUrl);
        return ordered;
    }

    /// One learned answer, if it was written and is still believed.
    private List<string>? Load(string key, TimeSpan maxAge)
    {
        var raw = store.Get(key);
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("urls", out var urlsEl) || urlsEl.ValueKind != JsonValueKind.Array) return null;
            if (!root.TryGetProperty("at", out var atEl) || atEl.ValueKind != JsonValueKind.Number) return null;
            // Stored times are Unix seconds with millisecond fractions, matching Write.
            var age = now().ToUnixTimeMilliseconds() / 1000.0 - atEl.GetDouble();
            // A negative age means a timestamp in the future, which is distrusted as if expired.
            if (age < 0 || age >= maxAge.TotalSeconds) return null;
            var urls = urlsEl.EnumerateArray()
                .Where(u => u.ValueKind == JsonValueKind.String && Uri.TryCreate(u.GetString(), UriKind.Absolute, out _))
                .Select(u => u.GetString()!)
                .ToList();
            // A record with no usable URLs counts as absent, so a fresh measurement runs.
            return urls.Count == 0 ? null : urls;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Write(List<string> urls, string key)
    {
        // Stored as {"urls":[...],"at":seconds}, the shape Load reads back.
        var raw = JsonSerializer.Serialize(new { urls, at = now().ToUnixTimeMilliseconds() / 1000.0 });
        store.Set(key, raw);
    }

    /// Keeps the first occurrence of each URL, as typed.
    internal static List<string> Unique(IEnumerable<string> urls)
    {
        // Ordinal comparison: URLs differing only in case or a trailing slash are kept as separate
        // entries.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return urls.Where(seen.Add).ToList();
    }

    /// The absolute URL without trailing slashes.
    public static string Trim(Uri url) => Trim(url.AbsoluteUri);

    internal static string Trim(string url) => url.TrimEnd('/');
}
