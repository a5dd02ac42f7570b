/*
 * Checks three data helpers against fixed inputs: the panel word tables and their number
 * formatting, the reach-area bands and their legend, and the basemap classes that repaint style
 * layers.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Tests;

public class DataFileTests
{
    [Fact]
    public void PlanTextsGiveThePanelsWordsAndFallBackToEnglishAndToTheKey()
    {
        // An empty word counts as missing: "redo" is given as "" and comes back as the English
        // "Redo", while "undo" keeps the given word, and every key in Keys is filled.
        var texts = SMapPlanTexts.Texts("sv-SE", new Dictionary<string, string> { ["undo"] = "Ångra", ["redo"] = "" });
        Assert.Equal("Ångra", texts["undo"]);
        Assert.Equal("Redo", texts["redo"]);
        Assert.Equal(SMapPlanTexts.Keys.Count, texts.Count);

        var format = new SMapPlanFormat("en", texts);
        // 12345 gives 12.3 km with one decimal, and 5970 is 99.5 minutes, which is expected as 1 h
        // 40 min.
        Assert.Equal("12.3 km", format.Distance(12345));
        Assert.Equal("1 h 40 min", format.Time(5970));
        // A table without the word takes the formatter's own.
        Assert.Equal("45 min", new SMapPlanFormat("en", new Dictionary<string, string>()).Time(2700));
    }

    [Fact]
    public void ReachAreasColourTheBandsAndWordTheLegendFromTheDataset()
    {
        // The bands arrive as 20 then 10 and are expected sorted to 10, 20, each taking the
        // default colour at its sorted place.
        var bands = SMapReachAreas.Bands("""[{"minutes":20,"polygons":[[[0,0]]]},{"minutes":10,"polygons":[[[1,1]]]}]""");
        Assert.Equal([10.0, 20.0], bands.Select(b => b.Minutes));
        Assert.Equal(SMapReachAreas.DefaultColors.Take(2), bands.Select(b => b.Color));
        Assert.Equal(["Within 10 min", "10–20 min"], SMapReachAreas.Legend(bands, "de-DE"));
    }

    [Fact]
    public void BasemapClassesPaintTheLayersTheyReadOver()
    {
        // The class width 2 over the layer's own line-width 2 is expected to give 4, the casing
        // layer takes the casing colour, and water, matched by no class, gets no paint.
        var style = JsonNode.Parse("""{"layers":[{"id":"road-major","paint":{"line-width":2}},{"id":"road-major-casing"},{"id":"water"}]}""")!.AsObject();
        var painted = SMapBasemap.Apply(style, JsonNode.Parse("""{"roads":{"color":"#ff0000","casing":"#000000","width":2}}"""));
        var layers = painted["layers"]!.AsArray();
        Assert.Equal("#ff0000", (string?)layers[0]!["paint"]!["line-color"]);
        Assert.Equal(4, (double)layers[0]!["paint"]!["line-width"]!);
        Assert.Equal("#000000", (string?)layers[1]!["paint"]!["line-color"]);
        Assert.Null(layers[2]!["paint"]);
        Assert.Equal(["roads.major", "roads.minor"], SMapBasemap.Classes.Where(c => c.StartsWith("roads")));
        Assert.Equal(["unknown basemap class \"rivers\""], SMapBasemap.Check(JsonNode.Parse("""{"rivers":{}}""")));
    }
}
