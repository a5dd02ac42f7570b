/*
 * Calls each rule's static helpers directly, with no node or page, so every case turns only on its
 * inputs. Tokens are built on the spot from hand-written claims. Regions, tile sources, style
 * names and plan edits are checked for the values they accept, the shapes they return and the
 * input they refuse.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Tests;

/// <summary>The rules the jobs rest on: token expiry, region and tile-source checks, style names and plan edits.</summary>
public class RulesTests
{
    /// <summary>
    /// Builds a three-part token whose middle part is the claims JSON in unpadded base64url, the
    /// form a JWT payload takes; the outer parts carry no data.
    /// </summary>
    static string Claims(string json) => "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

    [Fact]
    public void ATokenIsDueTwoMinutesBeforeItsExpiryAndOneWithoutExpiryNever()
    {
        // now is 1,000,000 seconds after the Unix epoch, so each exp below is read as an offset
        // from it.
        var now = DateTimeOffset.FromUnixTimeSeconds(1_000_000);
        // exp may be a string and may carry a fraction: 1000120.5 seconds becomes 1,000,120,500
        // ms.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_000_120_500), SMapToken.Expiry(Claims("""{"exp":"1000120.5"}""")));
        // An exp 120 s after now is already due, so the two-minute margin is inclusive; an exp 121
        // s away is not yet due.
        Assert.True(SMapToken.NeedsRefresh(Claims("""{"exp":1000120}"""), now));
        Assert.False(SMapToken.NeedsRefresh(Claims("""{"exp":1000121}"""), now));
        // A value that is not a JWT has no expiry and is never due, while an empty token is due at
        // once.
        Assert.False(SMapToken.NeedsRefresh("not-a-jwt", now));
        Assert.True(SMapToken.NeedsRefresh("", now));
        // An exp 60 s away is already inside the margin, and the delay is 5 seconds rather than a
        // negative span. An exp 600 s away gives 600 − 120 = 480 s, which is eight minutes.
        Assert.Equal(TimeSpan.FromSeconds(5), SMapToken.RefreshDelay(Claims("""{"exp":1000060}"""), now));
        Assert.Equal(TimeSpan.FromMinutes(8), SMapToken.RefreshDelay(Claims("""{"exp":1000600}"""), now));
        // A negative exp gives no expiry at all.
        Assert.Null(SMapToken.Expiry(Claims("""{"exp":-1}""")));
    }

    [Fact]
    public void RegionsRefuseBadIdsBoxesAndZooms()
    {
        var box = new SMapBounds(14, 50, 15, 51);
        // Refused: an id with a slash, a box whose first number exceeds its third, a value of
        // −181, a min zoom above the max zoom, and a region of 33 boxes.
        Assert.Throws<ArgumentException>(() => new SMapOfflineRegion("a/b", box));
        Assert.Throws<ArgumentException>(() => new SMapOfflineRegion("r", new SMapBounds(15, 50, 14, 51)));
        Assert.Throws<ArgumentException>(() => new SMapOfflineRegion("r", new SMapBounds(-181, 50, 14, 51)));
        Assert.Throws<ArgumentException>(() => new SMapOfflineRegion("r", box, 5, 4));
        Assert.Throws<ArgumentException>(() => new SMapOfflineRegion("r", Enumerable.Repeat(box, 33)));
        // The query lists the box in the order the constructor took it, then the zoom range, style
        // and language; the 0 argument adds nothing to this query.
        Assert.Equal("bbox=14,50,15,51&minzoom=2&maxzoom=9&style=dark&lang=cs", SMapOfflineFiles.Query(new SMapOfflineRegion("r", box, 2, 9, "dark"), 0, "cs"));
    }

    [Fact]
    public void TileSourcesCheckLayerIdsAndCompositeParts()
    {
        // Layer ids are dotted names, and a trailing newline makes one invalid.
        Assert.True(SMapTileSources.IsLayerId("b12.stops.7"));
        Assert.False(SMapTileSources.IsLayerId("b12.stops\n"));
        Assert.Equal("/v1/tiles/layer/b1.stops/{z}/{x}/{y}", SMapTileSources.Tiles("b1.stops").Tiles);
        // A comma-separated list becomes one composite path with a layer: prefix, and only
        // b1.stops is listed as a layer.
        var composite = SMapTileSources.Tiles("b1.stops,roads");
        Assert.Equal(("/v1/tiles/layer:b1.stops,roads/{z}/{x}/{y}", "b1.stops"), (composite.Tiles, composite.Layers.Single()));
        // Five parts are refused.
        Assert.Throws<ArgumentException>(() => SMapTileSources.Tiles("a", "b", "c", "d", "e"));
        // Removed pairs come back sorted. Replaces keeps only style.json: the manifest and the
        // archive file are not counted as replacements, and other.txt is left out.
        var patch = SMapTileSources.PatchParts("""{"kind":"patch","archive_file":"p.pmtiles","removed":[[10,2],[3,1]]}""", ["manifest.json", "p.pmtiles", "style.json", "other.txt"]);
        Assert.Equal([(3UL, 1UL), (10UL, 2UL)], patch.Removed);
        Assert.Equal(["style.json"], patch.Replaces);
        // An archive_file that climbs out of its folder with ../ is a format error.
        Assert.Equal(SMapErrorKind.Format, Assert.Throws<SMapException>(() => SMapTileSources.PatchParts("""{"archive_file":"../x"}""", ["manifest.json"])).Kind);
    }

    [Fact]
    public void StyleNamesNormalizeAndUnknownOnesAreRefused()
    {
        // Names are trimmed and lowercased, while custom: names pass unchanged.
        Assert.Equal("dark", SMapStyleName.Normalize(" Dark "));
        Assert.Equal("custom:roads", SMapStyleName.Normalize("custom:roads"));
        // A custom name becomes the custom style path, with language and key as query parameters.
        Assert.Equal("http://n/v1/styles/custom/roads?lang=en&key=k", SMapStyleUrl.Build(new Uri("http://n/"), "custom:roads", "en", null!, "k").AbsoluteUri);
        // An unknown name is refused as InvalidArgument.
        Assert.Equal(SMapErrorKind.InvalidArgument, Assert.Throws<SMapException>(() => SMapStyleName.Normalize("sepia")).Kind);
    }

    [Fact]
    public void PlanEditsMoveToAOneBasedPlaceAndRefuseAStopOnNoRoute()
    {
        SMapPlanRoute[] routes = [new("v1", ["a", "b"]), new("v2", ["c"])];
        // Place 2 is one-based, so b and a follow v2's c in the order given; place 0 puts them
        // first.
        Assert.Equal(["c", "b", "a"], SMapPlanEditing.ApplyMove(routes, ["b", "a"], "v2", 2)[1].Stops);
        Assert.Equal(["b", "a", "c"], SMapPlanEditing.ApplyMove(routes, ["b", "a"], "v2", 0)[1].Stops);
        // Moving a stop to a vehicle with no route adds that vehicle's route after the others.
        Assert.Equal(["v1", "v2", "v3"], SMapPlanEditing.ApplyMove(routes, ["a"], "v3", null).Select(r => r.VehicleId));
        // Removing a stop that is on no route throws.
        Assert.Throws<SMapPlanException>(() => SMapPlanEditing.ApplyRemove(routes, ["x"]));
        // LngLat accepts longitude and lat keys and returns [lng, lat].
        Assert.Equal([14.5, 50.1], SMapPlanGeometry.LngLat(JsonNode.Parse("""{"longitude":14.5,"lat":50.1}"""))!);
    }
}
