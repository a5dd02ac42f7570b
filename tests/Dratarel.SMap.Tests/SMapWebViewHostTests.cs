/*
 * Starts a host on a recording page and checks both directions of its messaging: commands the host
 * sends, and page messages it turns into callbacks or answers.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Tests;

public class SMapWebViewHostTests
{
    [Fact]
    public async Task StartsOnTheStandInSendsACommandAndRaisesAPageTap()
    {
        var (host, page) = await MapHost.StartAsync();
        Assert.True(host.IsReady);
        Assert.Contains("<div id=\"map\">", page.Page!.Value.Body);
        // The page scripts carry the base URL from the options.
        Assert.Contains(page.DocumentScripts, s => s.Contains("127.0.0.1:9"));

        SMapLatLng? tappedAt = null;
        host.AddPoints("shops", SMapData.FromGeoJson("""{"type":"FeatureCollection","features":[]}"""), new SMapPointOptions());
        host.OnTap("shops", (properties, at) => tappedAt = at);
        Assert.Contains(page.Commands, c => c.ToJsonString().Contains("\"shops\""));

        // A tap message names the layer id, and its lat and lng become the SMapLatLng passed to
        // that layer's tap handler.
        page.PostPageMessage("""{"type":"tap","id":"shops","lat":50.1,"lng":14.4,"properties":{}}""");
        Assert.Equal(new SMapLatLng(50.1, 14.4), tappedAt);
    }

    [Fact]
    public async Task APageAskingForATokenGetsAFreshOne()
    {
        var options = new SMapOptions { BaseUrl = new Uri("http://127.0.0.1:9"), Nearest = false, Token = "first", GetToken = () => Task.FromResult<string?>("fresh") };
        var (_, page) = await MapHost.StartAsync(options);
        // The host answers a token request by calling GetToken rather than reusing the initial
        // token, and echoes the request id. The reply is posted asynchronously, hence the wait.
        page.PostPageMessage("""{"type":"token","id":3}""");
        await MapHost.WaitFor(() => page.Posted.Count > 0);
        Assert.Equal("""{"type":"token","id":3,"token":"fresh"}""", page.Posted.Single());
    }
}
