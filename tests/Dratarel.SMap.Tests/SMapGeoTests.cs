/*
 * Checks the great-circle distance against the Earth radius it uses, and the self-crossing test on
 * line strings.
 */
using System.Text.Json.Nodes;
using Dratarel.SMap;

namespace Dratarel.SMap.Tests;

public class SMapGeoTests
{
    [Fact]
    public void OneDegreeAlongTheEquatorIsTheEarthRadiusTimesPiOver180()
    {
        // 6371008.8 m * pi / 180 = 111195.08 m
        Assert.Equal(111195.08, SMapGeo.Distance([0, 0], [1, 0]), 2);
    }

    [Fact]
    public void ALineWithARepeatedPositionDoesNotCrossItself()
    {
        // The repeated point makes a zero-length segment that does not count as a crossing, while
        // the second line's diagonals cross at (1,1).
        Assert.False(SMapGeo.SelfIntersects(JsonNode.Parse("""{"type":"LineString","coordinates":[[0,0],[1,0],[1,0],[2,1]]}""")));
        Assert.True(SMapGeo.SelfIntersects(JsonNode.Parse("""{"type":"LineString","coordinates":[[0,0],[2,2],[2,0],[0,2]]}""")));
    }
}
