/*
 * Keeps a process-wide set of lowercased host names taken from absolute http or https URLs,
 * guarded by one lock. Both Add overloads normalize through HostOf and silently drop anything
 * unusable, while IsNode applies the same normalization before the membership check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratarel.SMap;

/// <summary>
/// A process-wide registry of trusted node hosts.
/// </summary>
public sealed class SMapNodeHosts
{
    public static SMapNodeHosts Shared { get; } = new SMapNodeHosts();

    public void Add(IEnumerable<Uri> urls)
    {
        // Hosts are derived before locking, so the lock covers only the set insertions.
        var formed = urls.Select(HostOf).Where(h => h != null).ToList();
        lock (gate) foreach (var host in formed) hosts.Add(host);
    }

    public void Add(IEnumerable<string> urls) =>
        Add(urls.Select(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri : null)
                .Where(u => u != null));

    public bool Contains(string host)
    {
        lock (gate) return hosts.Contains(host.ToLowerInvariant());
    }

    public bool IsNode(Uri url)
    {
        var host = HostOf(url);
        return host != null && Contains(host);
    }

    public IReadOnlyList<string> All
    {
        // Returns a sorted copy, so callers can enumerate it without holding the lock.
        get { lock (gate) return hosts.OrderBy(h => h, StringComparer.Ordinal).ToList(); }
    }

    internal void RemoveAll()
    {
        lock (gate) hosts.Clear();
    }

    internal static string HostOf(Uri url)
    {
        if (!url.IsAbsoluteUri) return null;
        if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps) return null;
        // IdnHost gives the ASCII punycode form of international names, so both spellings of a
        // name match.
        var host = (url.HostNameType == UriHostNameType.IPv6 ? url.Host : url.IdnHost).ToLowerInvariant();
        return host.Length == 0 ? null : host;
    }

    private readonly object gate = new object();
    private readonly HashSet<string> hosts = new HashSet<string>(StringComparer.Ordinal);
}
