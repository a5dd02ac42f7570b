/*
 * Keeps a map surface's plan layers in step with a plan editor and forwards drag messages from the
 * page to a drag controller. The constructor builds six layer ids, subscribes to the editor's
 * change and destroy events, registers for page drag messages, and draws once. Each editor change
 * redraws: the first successful draw adds all layers, and later draws only replace data on the
 * first five. Once the binding is removed or the editor is destroyed, redraws and drag messages
 * are ignored.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Hosting;

/// <summary>
/// Native Plan detail on a map surface: plan layers and stop dragging.
/// </summary>
internal sealed class SMapPlanBinding
{
    private readonly ISMapPlanSurface map;
    private bool added, removed;
    internal SMapPlanEditor Editor { get; }
    internal SMapPlanLayerOptions Options { get; }
    internal IReadOnlyList<string> LayerIds { get; }
    internal SMapPlanDrag Drag { get; }
    internal Task<SMapPlanEditResult> LastDrop { get; private set; }

    internal SMapPlanBinding(ISMapPlanSurface map, SMapPlanEditor editor, SMapPlanLayerOptions options)
    {
        this.map = map;
        Editor = editor;
        Options = options;
        var id = options.Id;
        // The order of these ids matches the order of the data lists built in Draw, and also sets
        // stacking order, because each later layer gets a higher z-index.
        LayerIds = new[] { id + ":legs", id + ":starts", id + ":unassigned",
            id + ":stop-borders", id + ":stops", id + ":drag" };
        Drag = new SMapPlanDrag(editor, options.Preview, 4, default);
        editor.Changed += OnChanged;
        editor.Destroyed += OnDestroyed;
        // Drag messages for this id are routed to PageDrag until Remove unregisters them.
        map.PlanDragOn(id, PageDrag);
        Draw();
    }

    private void OnChanged(object sender, SMapPlanChangeEventArgs e) => Draw();
    private void OnDestroyed(object sender, EventArgs e) => Remove();
    internal SMapPlanFeatures Features() =>
        SMapPlanDrawing.Features(Editor, Options.Id, Options.Colors);

    internal void Remove()
    {
        if (removed)
            return;
        // The drag is cancelled before the removed flag is set, so the cancellation still happens
        // while the binding is live.
        Drag.Cancel();
        removed = true;
        Editor.Changed -= OnChanged;
        Editor.Destroyed -= OnDestroyed;
        map.PlanDragOff(Options.Id);
        // Layers are removed only if Draw managed to add them.
        if (added)
            foreach (var layer in LayerIds)
                map.RemoveLayer(layer);
    }

    internal void Draw()
    {
        if (removed)
            return;
        var f = Features();
        var borders = new System.Collections.Generic.List<JsonObject>(f.Stops.Select(feature =>
        {
            // Each border is a deep copy of a stop. Its marker color is replaced with the stop's
            // "border" property, or set to null when that property is missing. Drawn as a larger
            // circle beneath the stop, it shows as a ring.
            var border = (JsonObject)feature.DeepClone();
            if (border["properties"] is JsonObject p)
                p["marker-color"] = p["border"]?.DeepClone();
            return border;
        }));
        var data = new[] { f.Legs, f.Starts, f.Unassigned, borders, f.Stops }
            .Select(list => SMapData.FromGeoJson(SMapPlanFeatures.Collection(list))).ToList();
        var layers = LayerIds;
        try
        {
            if (!added)
            {
                // Layers stack upward from Options.ZIndex. For example, with a z-index of 10 the
                // legs are at 10 and the drag layer is at 15.
                int z = Options.ZIndex;
                map.AddLines(layers[0], data[0], new SMapLineOptions { Width = 4, Opacity = 0.9, ZIndex = z });
                map.AddPoints(layers[1], data[1], new SMapPointOptions { Radius = 7, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 1 });
                map.AddPoints(layers[2], data[2], new SMapPointOptions { Color = "#9ca3af", Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 2 });
                map.AddPoints(layers[3], data[3], new SMapPointOptions { Radius = 11, StrokeColor = "#ffffff", StrokeWidth = 1, ZIndex = z + 3 });
                map.AddPoints(layers[4], data[4], new SMapPointOptions { Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 1.5, Label = "label", ZIndex = z + 4 });
                // The drag layer starts empty, and the SetData loop below never touches it.
                map.AddPoints(layers[5], SMapData.FromGeoJson(SMapPlanFeatures.Collection(Array.Empty<JsonObject>())),
                    new SMapPointOptions { Color = "#111827", Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 5 });
                // If any add call throws, added stays false, so the next Draw tries to add the
                // layers again.
                added = true;
            }
            else
                for (int i = 0; i < 5; i++)
                    map.SetData(layers[i], data[i]);
        }
        catch (Exception e) when (e is SMapException || e is ArgumentException)
        {
            // Surface and argument errors are reported through the map instead of being thrown
            // back into the editor's event.
            map.RaiseError(e);
        }
    }

    internal void PageDrag(JsonObject m)
    {
        if (removed)
            return;
        // Missing or non-numeric coordinates become null.
        var x = Number(m["x"]);
        var y = Number(m["y"]);
        switch (Text(m["phase"]))
        {
            case "start":
                // A start message without a stop id is ignored.
                if (Text(m["stop"]) is { } stop)
                    Drag.Start(stop, x, y);
                break;
            case "move":
                // A move without a hits array is passed on as an empty list, but an end without
                // one passes null.
                Drag.Move(Hits(m["hits"]) ?? new List<JsonNode>(), x, y);
                break;
            case "end":
                LastDrop = Drag.EndAsync(Hits(m["hits"]));
                break;
        }
    }

    private static List<JsonNode> Hits(JsonNode n) =>
        n is JsonArray a ? a.Select(h => h?.DeepClone()).ToList() : null;

    /// <summary>
    /// A numeric value is returned as its JSON text, so a stop id sent as 12 becomes "12". Any
    /// other value kind yields null.
    /// </summary>
    private static string Text(JsonNode n) => n is JsonValue v ? v.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
        System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
        _ => null
    } : null;

    /// <summary>
    /// Only JSON numbers count here, so a string such as "3" gives null.
    /// </summary>
    private static double? Number(JsonNode n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
        v.TryGetValue<double>(out var d) ? d : (double?)null;

    internal static JsonObject DragOnCommand(string id) => new()
    { ["cmd"] = "planDragOn", ["id"] = id };

    internal static JsonObject DragOffCommand(string id) => new()
    { ["cmd"] = "planDragOff", ["id"] = id };
}
