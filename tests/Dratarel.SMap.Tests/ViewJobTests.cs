using System.Text.Json.Nodes;
using Dratarel.SMap.Hosting;
using Microsoft.Web.WebView2.Core;

namespace Dratarel.SMap.Tests;

/// <summary>The jobs the map views forward to the host, each round trip on the WebView2 stand-in.</summary>
public class ViewJobTests
{
    static JsonObject Last(CoreWebView2 page, string what) =>
        page.Commands.Last(c => c.ToJsonString().Contains(what));

    /// <summary>The page answers the host's last call of <paramref name="method"/> with <paramref name="value"/>.</summary>
    static void Reply(CoreWebView2 page, string method, string value) =>
        page.PostPageMessage($$"""{"type":"result","id":{{page.Commands.Last(c => (string?)c["method"] == method)["id"]}},"value":{{value}}}""");

    [Fact]
    public async Task StartsWithItsOptionsAndReportsErrorsAndTheUnavailableNotice()
    {
        var options = new SMapOptions { BaseUrl = new Uri("http://127.0.0.1:9"), Nearest = false, Token = "tok", Language = "cs", Center = new SMapLatLng(50.08, 14.42), Zoom = 11, StyleName = "dark" };
        var (host, page) = await MapHost.StartAsync(options);
        var script = page.DocumentScripts.Single();
        var config = System.Text.Json.JsonSerializer.Deserialize<string>(script["window.__smapConfig = JSON.parse(".Length..^2])!;
        foreach (var part in new[] { "\"cs\"", "\"tok\"", "dark", "14.42", "50.08" }) Assert.Contains(part, config);

        SMapException? error = null;
        host.Error += e => error = e;
        page.PostPageMessage("""{"type":"error","message":"tiles failed","status":503,"url":"http://127.0.0.1:9/v1/tiles/1/2/3"}""");
        Assert.Contains("tiles failed", error!.Message);
        Assert.Equal((SMapErrorKind.Script, 503), (error.Kind, error.Status));

        page.PostPageMessage("""{"type":"unavailable","reason":"forbidden"}""");
        Assert.Equal(SMapUnavailableReason.Forbidden, host.Unavailable);
    }

    [Fact]
    public async Task TheCameraIsReadMovedAndFittedWithPadding()
    {
        var (host, page) = await MapHost.StartAsync();
        page.Answer = c => (string?)c["cmd"] == "camera" ? """{"lat":50.1,"lng":14.4,"zoom":9,"bearing":10,"pitch":20}""" : null;
        var camera = await host.GetCameraAsync();
        Assert.Equal((new SMapLatLng(50.1, 14.4), 9.0, 10.0, 20.0), (camera.Center, camera.Zoom, camera.Bearing, camera.Pitch));

        host.FlyTo(new SMapLatLng(48.2, 16.37), 12);
        Assert.Contains("16.37", Last(page, "flyTo").ToJsonString());
        host.FitBounds(JsonNode.Parse("[14.2,49.9,14.7,50.2]")!, new SMapFitOptions { Padding = new SMapPadding(10, 30, 40, 20), MaxZoom = 14 });
        var fit = Last(page, "fitBounds")["args"]![1]!;
        Assert.Equal((10.0, 20.0, 30.0, 40.0, 14.0), ((double)fit["padding"]!["top"]!, (double)fit["padding"]!["right"]!, (double)fit["padding"]!["bottom"]!, (double)fit["padding"]!["left"]!, (double)fit["maxZoom"]!));
    }
}
