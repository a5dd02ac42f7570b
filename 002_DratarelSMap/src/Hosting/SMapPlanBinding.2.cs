using System.Text.Json.Nodes;

namespace Dratarel.SMap.Hosting;

/// <summary>Page to .NET binding for the editor-to-map drag protocol.</summary>
internal sealed class SMapPlanBinding
{
    private readonly ISMapPlanSurface map;
    private bool added;
    private bool removed;

    internal SMapPlanEditor Editor { get; }
    internal SMapPlanLayerOptions Options { get; }
    internal IReadOnlyList<string> LayerIds { get; }
    internal SMapPlanDrag Drag { get; }
    internal Task<SMapPlanEditResult>? LastDrop { get; private set; }

    internal SMapPlanBinding(ISMapPlanSurface map, SMapPlanEditor editor, SMapPlanLayerOptions options)
    {
        this.map = map;
        Editor = editor;
        Options = options;
        var root = options.Id;
        // Draw addresses these by position: five data layers, then the drag layer, stacked upward
        // from ZIndex.
        LayerIds = new[] { $"{root}:legs", $"{root}:starts", $"{root}:unassigned", $"{root}:stop-borders", $"{root}:stops", $"{root}:drag" };
        Drag = new SMapPlanDrag(editor, options.Preview);

        editor.Changed += OnChanged;
        editor.Destroyed += OnDestroyed;
        map.PlanDragOn(root, PageDrag);
        Draw();
    }

    private void OnChanged(object? sender, SMapPlanChangeEventArgs e) => Draw();

    private void OnDestroyed(object? sender, EventArgs e) => Remove();

    internal SMapPlanFeatures Features() =>
        SMapPlanDrawing.Features(Editor, Options.Id, Options.Colors);

    internal void Remove()
    {
        // Remove runs both when called directly and from Destroyed, so repeats are ignored.
        if (removed) return;
        Drag.Cancel();
        removed = true;
        Editor.Changed -= OnChanged;
        Editor.Destroyed -= OnDestroyed;
        map.PlanDragOff(Options.Id);
        // The layers exist only after a first Draw succeeded.
        if (added)
            foreach (var layer in LayerIds) map.RemoveLayer(layer);
    }

    internal void Draw()
    {
        if (removed) return;
        var layers = Features();
        // The border layer is a deep copy of the stops, recoloured from "border". Drawn at radius
        // 11 under the radius-8 stops, it shows as a ring.
        var borders = layers.Stops.Select(feature =>
        {
            var node = (JsonObject)feature.DeepClone()!;
            if (node["properties"] is JsonObject p) p["marker-color"] = p["border"]?.DeepClone();
            return node;
        }).ToList();
        var data = new[] { layers.Legs, layers.Starts, layers.Unassigned, borders, layers.Stops }
            .Select(list => SMapData.FromGeoJson(SMapPlanFeatures.Collection(list))).ToList();
        var ids = LayerIds;
        try
        {
            // The first draw adds all six layers. Later draws only replace data.
            if (!added)
            {
                var z = Options.ZIndex;
                map.AddLines(ids[0], data[0], new SMapLineOptions { Width = 4, Opacity = 0.9, ZIndex = z });
                map.AddPoints(ids[1], data[1], new SMapPointOptions { Radius = 7, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 1 });
                map.AddPoints(ids[2], data[2], new SMapPointOptions { Color = "#9ca3af", Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 2 });
                map.AddPoints(ids[3], data[3], new SMapPointOptions { Radius = 11, StrokeColor = "#ffffff", StrokeWidth = 1, ZIndex = z + 3 });
                map.AddPoints(ids[4], data[4], new SMapPointOptions { Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 1.5, Label = "label", ZIndex = z + 4 });
                map.AddPoints(ids[5], SMapData.FromGeoJson(SMapPlanFeatures.Collection(Array.Empty<JsonObject>())), new SMapPointOptions { Color = "#111827", Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 5 });
                added = true;
                return;
            }
            // The drag layer (index 5) starts empty and is never refreshed here.
            for (var i = 0; i < 5; i++) map.SetData(ids[i], data[i]);
        }
        catch (Exception ex) when (ex is SMapException or ArgumentException)
        {
            map.RaiseError(ex);
        }
    }

    internal void PageDrag(JsonObject m)
    {
        if (removed) return;
        // Missing or non-numeric coordinates become null.
        var x = Number(m["x"]);
        var y = Number(m["y"]);
        switch (Text(m["phase"]))
        {
            case "start":
                {
                    var stop = Text(m["stop"]);
                    if (stop is not null) Drag.Start(stop, x, y);
                    return;
                }
            case "move":
                // A move with no hits array still moves, with an empty list; an end passes null
                // instead.
                Drag.Move(Hits(m["hits"]) ?? new List<JsonNode?>(), x, y);
                return;
            case "end":
                // The drop task is kept, not awaited, so callers can await the result.
                LastDrop = Drag.EndAsync(Hits(m["hits"]));
                return;
            default:
                return;
        }
    }

    private static List<JsonNode?>? Hits(JsonNode? n) =>
        n is JsonArray a ? a.Select(h => h?.DeepClone()).ToList() : null;

    /// <summary>
    /// Numeric ids become their JSON text, so 12 gives "12".
    /// </summary>
    private static string? Text(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
        System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
        _ => null,
    } : null;

    private static double? Number(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? v.TryGetValue<double>(out var d) ? d : null : null;

    internal static JsonObject DragOnCommand(string id) => new() { ["cmd"] = "planDragOn", ["id"] = id };

    internal static JsonObject DragOffCommand(string id) => new() { ["cmd"] = "planDragOff", ["id"] = id };
}
