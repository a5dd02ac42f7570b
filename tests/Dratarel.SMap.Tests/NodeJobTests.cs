/*
 * Runs offline estimates against in-process nodes to check token fetching, caching and refresh,
 * node selection with failover, and the stores that remember node order. A node started without
 * data is enough for the estimates used here.
 */
namespace Dratarel.SMap.Tests;

public class NodeJobTests
{
    static readonly SMapOfflineRegion Region = OfflineTests.Region;

    [Fact]
    public async Task TokensAreFetchedCachedRefreshedBeforeExpiryAndARefusedOneIsAnError()
    {
        await using var node = await Node.StartAsync();
        // Counts fetches; expires is captured, so changing it later changes the token the next
        // fetch returns.
        var fetched = 0;
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        Task<string?> Fetch() { fetched++; return Task.FromResult<string?>(Node.Jwt(expires)); }

        // With key null, the offline job's credential comes from GetToken, and the estimate makes
        // the first fetch.
        var options = OfflineTests.Options(node.Url, key: null);
        options.GetToken = Fetch;
        var estimate = await new SMapOffline(options).EstimateAsync(Region);
        Assert.Equal(4, estimate.Tiles);       // one tile a zoom, 0 to 3
        var provider = new SMapTokenProvider(null, Fetch);
        Assert.Equal(await provider.CurrentAsync(), await provider.CurrentAsync());
        // One fetch from the estimate and one from the provider: its second CurrentAsync reuses
        // the cached token.
        Assert.Equal(2, fetched);

        // Due two minutes before it runs out: the next ask fetches again.
        expires = DateTimeOffset.UtcNow.AddSeconds(90);
        // RefreshAsync fetches a token due in 90 seconds (fetch 3), and since that is inside the
        // two-minute margin, the next CurrentAsync fetches again (fetch 4).
        await provider.RefreshAsync();
        await provider.CurrentAsync();
        Assert.Equal(4, fetched);

        options.GetToken = () => Task.FromResult<string?>(Node.Jwt(DateTimeOffset.UtcNow.AddHours(1), "wrong-secret"));
        var refused = await Assert.ThrowsAsync<SMapException>(() => new SMapOffline(options).EstimateAsync(Region));
        // A token signed with the wrong secret is refused by the node, and the status reaches the
        // caller as 401.
        Assert.Equal(401, refused.Status);

        options.GetToken = () => Task.FromResult<string?>(null);
        // A null token is reported with the Token kind.
        Assert.Equal(SMapErrorKind.Token, (await Assert.ThrowsAsync<SMapException>(() => new SMapOffline(options).EstimateAsync(Region))).Kind);
    }

    [Fact]
    public async Task TheSelectorPicksALiveNodeAndRequestsFailOverWhenOneIsDown()
    {
        await using var node = await Node.StartAsync();
        var dead = Node.Dead();
        // The base answers with the deployment, one of whose nodes is down: that one goes last.
        await using var listing = await Node.StartAsync(null, dead.AbsoluteUri.TrimEnd('/'));
        var selector = new SMapNodeSelector(listing.Url, store: new SMapMemoryStore());
        // The listing node puts itself first and the dead node it was given last.
        Assert.Equal([listing.Url, dead], await selector.NodesAsync());

        // A remembered order that starts with the dead node: the request moves on, and the dead one is demoted.
        var store = new SMapMemoryStore();
        // The remembered entry is keyed by "smap.nodes:" plus the trimmed base URL, lists the dead
        // node first and carries the current Unix time in "at".
        store.Set("smap.nodes:" + SMapNodeSelector.Trim(dead), $$"""{"urls":["{{SMapNodeSelector.Trim(dead)}}","{{SMapNodeSelector.Trim(node.Url)}}"],"at":{{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}}""");
        var options = OfflineTests.Options(dead);
        options.Nearest = true;
        options.Store = store;
        Assert.Equal(4, (await new SMapOffline(options).EstimateAsync(Region)).Tiles);
        // After the failover, the stored order starts with the live node.
        Assert.StartsWith("{\"urls\":[\"" + SMapNodeSelector.Trim(node.Url), store.Get("smap.nodes:" + SMapNodeSelector.Trim(dead)));
    }

    [Fact]
    public void StoresKeepValuesAndTheFileStoreSurvivesARestart()
    {
        var memory = new SMapMemoryStore();
        memory.Set("a", "1");
        Assert.Equal("1", memory.Get("a"));
        Assert.Null(memory.Get("b"));

        var file = Path.Combine(Directory.CreateTempSubdirectory("smap-store-").FullName, "store.json");
        new SMapFileStore(file).Set("smap.nodes:x", "kept");
        Assert.Equal("kept", new SMapFileStore(file).Get("smap.nodes:x"));
        // Setting null removes the key, which a new instance over the same file no longer finds.
        new SMapFileStore(file).Set("smap.nodes:x", null!);
        Assert.Null(new SMapFileStore(file).Get("smap.nodes:x"));
    }
}
