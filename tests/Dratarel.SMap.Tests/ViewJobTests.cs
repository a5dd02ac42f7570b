/*
 * Drives each host call the map views use through a recording page. Most tests call a host method
 * and read the last matching command, or post a page message and check the event or handler it
 * raises. Calls that expect an answer, such as features at a point or export, leave a pending
 * task. That task completes only when a result message carries the id of its command, which Reply
 * takes from the host's latest command for that method. The last test converts files on a node
 * instead and needs no page.
 */
using System.Text.Json.Nodes;
using Dratarel.SMap.Hosting;
using Microsoft.Web.WebView2.Core;

namespace Dratarel.SMap.Tests;

/// <summary>The jobs the map views forward to the host, each round trip on the WebView2 stand-in.</summary>
public class ViewJobTests
{
    /// <summary>
    /// Searches the JSON text of each command, so the last command mentioning the text wins,
    /// whatever field the text sits in.
    /// </summary>
    static JsonObject Last(CoreWebView2 page, string what) =>
        page.Commands.Last(c => c.ToJsonString().Contains(what));

    /// <summary>The page answers the host's last call of <paramref name="method"/> with <paramref name="value"/>.</summary>
    static void Reply(CoreWebView2 page, string method, string value) =>
        page.PostPageMessage($$"""{"type":"result","id":{{page.Commands.Last(c => (string?)c["method"] == method)["id"]}},"value":{{value}}}""");

    [Fact]
    public async Task StartsWithItsOptionsAndReportsErrorsAndTheUnavailableNotice()
    {
        var options = new SMapOptions { BaseUrl = new Uri("http://127.0.0.1:9"), Nearest = false, Token = "tok", Language = "cs", Center = new SMapLatLng(50.08, 14.42), Zoom = 11, StyleName = "dark", RoadAttributes = new() };
        var (host, page) = await MapHost.StartAsync(options);
        // The config is passed as a JSON string literal inside JSON.parse(...). Slicing off that
        // prefix and the closing two characters, then deserializing the literal, yields the config
        // JSON itself.
        var script = page.DocumentScripts.Single();
        var config = System.Text.Json.JsonSerializer.Deserialize<string>(script["window.__smapConfig = JSON.parse(".Length..^2])!;
        foreach (var part in new[] { "\"cs\"", "\"tok\"", "dark", "14.42", "50.08", "\"roadAttributes\":{}" }) Assert.Contains(part, config);

        SMapException? error = null;
        host.Error += e => error = e;
        // A page error becomes an SMapException of kind Script that keeps the message and the HTTP
        // status.
        page.PostPageMessage("""{"type":"error","message":"tiles failed","status":503,"url":"http://127.0.0.1:9/v1/tiles/1/2/3"}""");
        Assert.Contains("tiles failed", error!.Message);
        Assert.Equal((SMapErrorKind.Script, 503), (error.Kind, error.Status));

        // The reason string maps onto the SMapUnavailableReason enum.
        page.PostPageMessage("""{"type":"unavailable","reason":"forbidden"}""");
        Assert.Equal(SMapUnavailableReason.Forbidden, host.Unavailable);
    }

    [Fact]
    public async Task TheCameraIsReadMovedAndFittedWithPadding()
    {
        var (host, page) = await MapHost.StartAsync();
        // Answer lets the page reply to a command. Only the camera command gets a reply here, and
        // its fields fill the camera's center, zoom, bearing and pitch.
        page.Answer = c => (string?)c["cmd"] == "camera" ? """{"lat":50.1,"lng":14.4,"zoom":9,"bearing":10,"pitch":20}""" : null;
        var camera = await host.GetCameraAsync();
        Assert.Equal((new SMapLatLng(50.1, 14.4), 9.0, 10.0, 20.0), (camera.Center, camera.Zoom, camera.Bearing, camera.Pitch));

        host.FlyTo(new SMapLatLng(48.2, 16.37), 12);
        // The flyTo command carries the target's longitude.
        Assert.Contains("16.37", Last(page, "flyTo").ToJsonString());
        // SMapPadding takes top, bottom, left, right, so (10, 30, 40, 20) arrives as top 10, right
        // 20, bottom 30, left 40. args[1] holds the options that follow the bounds.
        host.FitBounds(JsonNode.Parse("[14.2,49.9,14.7,50.2]")!, new SMapFitOptions { Padding = new SMapPadding(10, 30, 40, 20), MaxZoom = 14 });
        var fit = Last(page, "fitBounds")["args"]![1]!;
        Assert.Equal((10.0, 20.0, 30.0, 40.0, 14.0), ((double)fit["padding"]!["top"]!, (double)fit["padding"]!["right"]!, (double)fit["padding"]!["bottom"]!, (double)fit["padding"]!["left"]!, (double)fit["maxZoom"]!));
    }

    [Fact]
    public async Task StylesAndBaseLayersAreSentAndBadOnesRefused()
    {
        var (host, page) = await MapHost.StartAsync();
        host.SetStyle(SMapStyle.Dark);
        // A style constant is sent by its lowercase name.
        Assert.Equal("dark", (string?)Last(page, "setStyle")["style"]);
        host.SetBasemap(JsonObject.Parse("""{"water":{"color":"#0000ff"}}""")!.AsObject());
        Assert.Contains("#0000ff", Last(page, "setBasemap").ToJsonString());
        // Basemap values are checked before sending: a color for water is accepted, while a width
        // is refused as InvalidBasemap.
        Assert.Equal(SMapErrorKind.InvalidBasemap, Assert.Throws<SMapException>(() => host.SetBasemap(JsonObject.Parse("""{"water":{"width":9}}""")!.AsObject())).Kind);
        host.SetBaseImagery(new SMapBaseImagery(["https://imagery.invalid/{z}/{x}/{y}.png"]));
        Assert.Contains("imagery.invalid", page.Commands[^1].ToJsonString());
        // Imagery templates are checked too: the first is sent, the second is refused as
        // InvalidArgument.
        Assert.Equal(SMapErrorKind.InvalidArgument, Assert.Throws<SMapException>(() => host.SetBaseImagery(new SMapBaseImagery(["https://mt1.google.com/vt/{z}/{x}/{y}"]))).Kind);
    }

    [Fact]
    public async Task MarkersAreDrawnTappedAndCheckedWhenAdded()
    {
        var (host, page) = await MapHost.StartAsync();
        var marker = new SMapMarker("shop", new SMapLatLng(50.08, 14.42)) { Label = new SMapMarkerLabel("Shop") };
        SMapMarker? tapped = null;
        host.MarkerTapped += m => tapped = m;
        host.AddMarker(marker);
        // Markers live in a layer named from their anchor. A tap on that layer carries the
        // marker's key in __smap_k, which the host maps back to the very marker object.
        var layer = SMapMarkerJson.Layer(marker.Anchor);
        Assert.Contains("Shop", Last(page, layer).ToJsonString());
        page.PostPageMessage($$$"""{"type":"tap","id":"{{{layer}}}","lat":50.08,"lng":14.42,"properties":{"__smap_k":"shop"}}""");
        Assert.Same(marker, tapped);

        // Adding the same marker twice, a latitude of 91, or a marker with no label set is
        // refused.
        Assert.Throws<ArgumentException>(() => host.AddMarker(marker));
        Assert.Throws<ArgumentException>(() => host.AddMarker(new SMapMarker("far", new SMapLatLng(91, 0)) { Label = new SMapMarkerLabel("x") }));
        Assert.Throws<ArgumentException>(() => host.AddMarker(new SMapMarker("blank", new SMapLatLng(0, 0))));
    }

    [Fact]
    public async Task DataLayersHeatmapsFeatureStatesAndFeaturesAtAPoint()
    {
        var (host, page) = await MapHost.StartAsync();
        host.AddHeatmap("heat", SMapData.FromGeoJson("""{"type":"FeatureCollection","features":[]}"""), new SMapHeatmapOptions { Radius = 30 });
        // The radius reaches the page in the heatmap's command.
        Assert.Contains("30", Last(page, "\"heat\"").ToJsonString());
        host.SetFeatureState("heat", "k1", new JsonObject { ["selected"] = true });
        Assert.Contains("selected", page.Commands[^1].ToJsonString());

        // The call waits for the page until Reply answers it by id, and each hit is read as its
        // layer and feature.
        var found = host.FeaturesAtAsync(new SMapPixel(10, 20), ["heat"]);
        Reply(page, "featuresAt", """[{"layer":"heat","feature":{"type":"Feature","properties":{"name":"a"}}}]""");
        var at = Assert.Single(await found);
        Assert.Equal("heat", at.Layer);

        string? dragged = null;
        host.AddPoints("shops", SMapData.FromGeoJson("""{"type":"FeatureCollection","features":[{"type":"Feature","properties":{"code":"s1"},"geometry":{"type":"Point","coordinates":[14.42,50.08]}}]}"""),
            new SMapPointOptions { IdProperty = "code", Drag = new() { OnDragEnd = (f, _) => dragged = f.Key } });
        // With IdProperty set to code, the dragged feature's key is read from that property, so
        // the drag end reports s1.
        page.PostPageMessage("""{"type":"drag","layer":"shops","phase":"end","lat":50.08,"lng":14.42,"properties":{"code":"s1"}}""");
        Assert.Equal("s1", dragged);
    }

    [Fact]
    public async Task TileLayersTakeLayerIdsAndRefuseBlankTiles()
    {
        var (host, page) = await MapHost.StartAsync();
        host.AddTileLayer("stops", new SMapTileLayerOptions { Tiles = "b1.stops" });
        var sent = page.Commands[^1];
        // The tiles string is sent as given, with source layer stops and kind points; a blank
        // tiles string is refused.
        Assert.Equal(("b1.stops", "stops", "points"), ((string?)sent["tiles"], (string?)sent["sourceLayer"], (string?)sent["kind"]));
        Assert.Throws<ArgumentException>(() => host.AddTileLayer("none", new SMapTileLayerOptions { Tiles = " " }));
        Assert.Equal("/v1/raster-sources/rs_a/{z}/{x}/{y}", SMapTileSources.RasterSource("rs_a").tiles);
    }

    [Fact]
    public async Task DrawToolsSendTheirCommandsAndRaiseTheShapesDrawn()
    {
        var (host, page) = await MapHost.StartAsync();
        // SMapDrawTool wraps what DrawTool returns, and page draw messages name the tool by its
        // Id.
        var tool = new SMapDrawTool(host.DrawTool(new SMapDrawOptions()));
        Assert.Equal("drawTool", (string?)page.Commands[^1]["op"]);
        SMapDrawEvent? drawn = null;
        tool.Changed += e => drawn = e;
        tool.Start(SMapDrawShape.Polygon);
        Assert.Equal("polygon", (string?)page.Commands[^1]["args"]![0]);
        // A created message raises Changed with its kind and adds its features to those GetAll
        // returns.
        page.PostPageMessage($$$"""{"type":"draw","tool":"{{{tool.Id}}}","kind":"created","features":{"type":"FeatureCollection","features":[{"type":"Feature","id":"p1"}]}}""");
        Assert.Equal("created", drawn!.Type);
        Assert.Equal("p1", (string?)tool.GetAll()["features"]![0]!["id"]);

        // The tool registry: a tool the page hides is hidden in the states and in the caller's own view.
        var shown = true;
        // The callback hears the tool's visibility, and the page's toolsChange message lists the
        // hidden tools.
        host.AddTool(new SMapToolRegistry.Entry("zoom", "Zoom", SMapToolPosition.TopLeft, SMapToolKind.Zoom), visible => shown = visible);
        page.PostPageMessage("""{"type":"toolsChange","hidden":["zoom"],"changed":"zoom"}""");
        Assert.Equal([new SMapToolState("zoom", "Zoom", false)], host.Tools());
        Assert.False(shown);

        // A layers tool at the views' default position (top right) reaches the page; no position is refused.
        host.AddLayersTool("layers", new SMapLayersTool(), "Layers", SMapToolPosition.TopRight);
        Assert.Equal(("addTool", "layers"), ((string?)page.Commands[^1]["cmd"], (string?)page.Commands[^1]["id"]));
        Assert.Throws<ArgumentException>(() => host.AddLayersTool("none", new SMapLayersTool(), "Layers", SMapToolPosition.None));
    }

    [Fact]
    public async Task SearchIsAnsweredForThePageAndTheMapIsExported()
    {
        var (host, page) = await MapHost.StartAsync();
        var asked = "";
        host.AddSearchTool("find", new SMapSearchOptions(text => { asked = text; return Task.FromResult<IReadOnlyList<SMapSearchResult>>([new SMapSearchResult("Prague") { Position = new SMapLatLng(50.08, 14.42) }]); }), "Find", SMapToolPosition.TopLeft);
        // A page search message runs the tool's callback with its text. The answer returns the
        // same request number with each result's label.
        page.PostPageMessage("""{"type":"search","tool":"find","text":"pra","request":7}""");
        Assert.Equal("pra", asked);
        var answer = Last(page, "searchAnswer");
        Assert.Equal((7, "Prague"), ((int)answer["request"]!, (string?)answer["results"]![0]!["label"]));
        // A search tool may also sit at the top right; only None is refused.
        host.AddSearchTool("right", new SMapSearchOptions(_ => null!), "x", SMapToolPosition.TopRight);
        Assert.Equal("right", (string?)page.Commands[^1]["id"]);
        Assert.Throws<ArgumentException>(() => host.AddSearchTool("none", new SMapSearchOptions(_ => null!), "x", SMapToolPosition.None));

        // Export waits for the page's toDataURL result and completes with the bytes of the data
        // URL's base64 part.
        var picture = host.ExportAsync(new SMapExportOptions());
        Reply(page, "toDataURL", "\"data:image/png;base64,AQID\"");
        Assert.Equal([1, 2, 3], await picture);
    }

    [Fact]
    public async Task TrafficReachAreasAndIndoorRaiseTheirClicks()
    {
        var (host, page) = await MapHost.StartAsync();
        SMapTrafficClickEventArgs? traffic = null;
        host.TrafficClicked += e => traffic = e;
        // Traffic clicks give lngLat as [lng, lat] and a numeric id read as a long.
        page.PostPageMessage("""{"type":"trafficClick","id":42,"group":"jam","lngLat":[14.4,50.1],"point":[3,4]}""");
        Assert.Equal((42L, "jam", 14.4, 50.1), (traffic!.Id, traffic.Group, traffic.Longitude, traffic.Latitude));

        SMapReachAreaClick? reached = null;
        // Bands parses minute bands, each with polygons made of closed rings.
        var bands = SMapReachAreas.Bands("""[{"minutes":10,"polygons":[[[14.4,50.1],[14.5,50.1],[14.4,50.2],[14.4,50.1]]]}]""");
        host.AddReachAreas("reach", bands, new SMapReachAreasOptions { OnClick = c => reached = c });
        Assert.Contains("reach", page.Commands[^1].ToJsonString());
        page.PostPageMessage("""{"type":"reachAreaClick","id":"reach","minutes":10,"lngLat":[14.45,50.12]}""");
        // The click's [14.45, 50.12] becomes SMapLatLng(50.12, 14.45), latitude first.
        Assert.Equal(new SMapReachAreaClick("reach", 10, new SMapLatLng(50.12, 14.45)), reached);

        (string, string)? level = null;
        host.IndoorLevelChanged += (id, l) => level = (id, l);
        // Indoor level changes raise the event with the building id and the level as strings.
        page.PostPageMessage("""{"type":"indoorLevelChange","id":"mall","level":"2"}""");
        Assert.Equal(("mall", "2"), level);
    }

    [Fact]
    public async Task FilesAreConvertedOnTheNodeAndBadFormatsRefused()
    {
        await using var node = await Node.StartAsync();
        var client = new SMapConvertClient(new SMapNodeSelector(node.Url, store: new SMapMemoryStore(), nearest: false), Node.Key);
        // Format names match regardless of case, and the coordinate columns are found by their
        // default names lat and lng unless other names are given.
        var collection = await client.ConvertAsync("name,lat,lng\nshop,50.08,14.42\n", "CSV");
        var feature = collection["features"]![0]!;
        Assert.Equal((14.42, 50.08, "shop"), ((double)feature["geometry"]!["coordinates"]![0]!, (double)feature["geometry"]!["coordinates"]![1]!, (string?)feature["properties"]!["name"]));
        var named = await client.ConvertAsync("y,x\n50.08,14.42\n", "csv", lat: "y", lng: "x");
        Assert.Equal("[14.42,50.08]", named["features"]![0]!["geometry"]!["coordinates"]!.ToJsonString());
        // An unknown format is refused as InvalidArgument, and a CSV without coordinate columns as
        // a format error.
        Assert.Equal(SMapErrorKind.InvalidArgument, (await Assert.ThrowsAsync<SMapException>(() => client.ConvertAsync("x", "shp"))).Kind);
        Assert.Equal(SMapErrorKind.Format, (await Assert.ThrowsAsync<SMapException>(() => client.ConvertAsync("a,b\n1,2", "csv"))).Kind);
        // The length of a two-point line equals the distance between its points, to six decimals.
        Assert.Equal(SMapGeo.Distance([14.42, 50.08], [14.42, 50.09]), SMapGeo.Length(JsonNode.Parse("""{"type":"LineString","coordinates":[[14.42,50.08],[14.42,50.09]]}""")), 6);
    }
}
