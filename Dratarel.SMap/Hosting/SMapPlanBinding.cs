/*
 * Installs one plan overlay on a map. The constructor names six layers from options.Id, subscribes
 * to the editor's Changed and Destroyed events, routes the page's drag messages to PageDrag and
 * draws at once. Draw turns the editor's features into data for five layers; it adds all six
 * layers on the first successful call and afterwards only replaces the data of those five.
 * PageDrag turns start, move and end messages into SMapPlanDrag calls. Remove runs once, detaching
 * events, drag routing and layers, and after it Draw and PageDrag do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Hosting;

/// <summary>One plan overlay installed on a map: the editor, its layers (registered once, SetData after that), and the
/// drag that edits through that editor - the same binding every host installs.</summary>
internal sealed class SMapPlanBinding
{
    private readonly ISMapPlanSurface map;
    /// <summary>
    /// Becomes true only after all six Add calls return. If one throws, the next Draw tries every
    /// Add again.
    /// </summary>
    private bool added;
    /// <summary>
    /// One-way flag. Once set, Draw, PageDrag and further Remove calls return at once.
    /// </summary>
    private bool removed;

    internal SMapPlanEditor Editor { get; }
    internal SMapPlanLayerOptions Options { get; }
    internal IReadOnlyList<string> LayerIds { get; }
    internal SMapPlanDrag Drag { get; }

    /// <summary>The last page drop's EndAsync - null until the first drop.</summary>
    internal System.Threading.Tasks.Task<SMapPlanEditResult> LastDrop { get; private set; }

    internal SMapPlanBinding(ISMapPlanSurface map, SMapPlanEditor editor, SMapPlanLayerOptions options)
    {
        this.map = map;
        Editor = editor;
        Options = options;
        // Draw indexes LayerIds by position, so this order must match the data array: legs,
        // starts, unassigned, stop-borders, stops, then drag.
        var prefix = options.Id;
        LayerIds = new[] { prefix + ":legs", prefix + ":starts", prefix + ":unassigned",
            prefix + ":stop-borders", prefix + ":stops", prefix + ":drag" };
        Drag = new SMapPlanDrag(editor, options.Preview);
        editor.Changed += OnChanged;
        editor.Destroyed += OnDestroyed;
        map.PlanDragOn(prefix, PageDrag);
        Draw();
    }

    private void OnChanged(object sender, SMapPlanChangeEventArgs e) => Draw();
    private void OnDestroyed(object sender, System.EventArgs e) => Remove();

    internal SMapPlanFeatures Features() => SMapPlanDrawing.Features(Editor, Options.Id, Options.Colors);

    /// <summary>Takes the overlay off the map, pending drag first.</summary>
    internal void Remove()
    {
        if (removed)
        {
            return;
        }
        // The pending drag is cancelled before the flag is set and the handlers are detached.
        Drag.Cancel();
        removed = true;
        Editor.Changed -= OnChanged;
        Editor.Destroyed -= OnDestroyed;
        map.PlanDragOff(Options.Id);
        // Layers are removed only if they were added, so a first draw that failed leaves nothing
        // to remove.
        if (added)
        {
            foreach (var id in LayerIds)
            {
                map.RemoveLayer(id);
            }
        }
    }

    /// <summary>The overlay's layers, registered once and updated after.</summary>
    internal void Draw()
    {
        if (removed)
        {
            return;
        }
        var features = Features();
        var data = new SMapData[]
        {
            SMapData.FromGeoJson(SMapPlanFeatures.Collection(features.Legs)),
            SMapData.FromGeoJson(SMapPlanFeatures.Collection(features.Starts)),
            SMapData.FromGeoJson(SMapPlanFeatures.Collection(features.Unassigned)),
            SMapData.FromGeoJson(SMapPlanFeatures.Collection(features.Stops.Select(feature =>
            {
                // Each stop is cloned for the border layer and given its border colour as
                // marker-color (null when it has no border). The clone keeps the stops layer's
                // features unchanged, and the border layer's radius 11 sits under the stops'
                // radius 8 one z-step below.
                var fill = (JsonObject)feature.DeepClone();
                if (fill["properties"] is JsonObject properties)
                {
                    properties["marker-color"] = properties["border"]?.DeepClone();
                }
                return fill;
            }).ToList())),
            SMapData.FromGeoJson(SMapPlanFeatures.Collection(features.Stops)),
        };
        var layers = LayerIds;
        try
        {
            if (!added)
            {
                // Each layer sits one z-step above the one before, from legs at z to the drag
                // layer at z + 5.
                var z = Options.ZIndex;
                map.AddLines(layers[0], data[0], new SMapLineOptions { Width = 4, Opacity = 0.9, ZIndex = z });
                map.AddPoints(layers[1], data[1], new SMapPointOptions { Radius = 7, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 1 });
                map.AddPoints(layers[2], data[2], new SMapPointOptions { Color = "#9ca3af", Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 2 });
                map.AddPoints(layers[3], data[3], new SMapPointOptions { Radius = 11, StrokeColor = "#ffffff", StrokeWidth = 1, ZIndex = z + 3 });
                map.AddPoints(layers[4], data[4], new SMapPointOptions { Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 1.5, Label = "label", ZIndex = z + 4 });
                // The drag layer starts empty, and Draw never updates its data.
                map.AddPoints(layers[5], SMapData.FromGeoJson(SMapPlanFeatures.Collection(System.Array.Empty<JsonObject>())),
                    new SMapPointOptions { Color = "#111827", Radius = 8, StrokeColor = "#ffffff", StrokeWidth = 2, ZIndex = z + 5 });
                added = true;
            }
            else
            {
                // The bound of 5 skips index 5, the drag layer.
                for (var i = 0; i < 5; i++)
                {
                    map.SetData(layers[i], data[i]);
                }
            }
        }
        catch (System.Exception e) when (e is SMapException or System.ArgumentException)
        {
            map.RaiseError(e);
        }
    }

    internal void PageDrag(JsonObject m)
    {
        if (removed)
        {
            return;
        }
        // Coordinates are null when missing or not numbers, and they are passed on as null.
        var x = Number(m["x"]);
        var y = Number(m["y"]);
        // An unknown or missing phase is ignored. A start without a stop id is dropped.
        switch (Text(m["phase"]))
        {
            case "start":
                if (Text(m["stop"]) is { } stop)
                {
                    Drag.Start(stop, x, y);
                }
                break;
            case "move":
                // A move without a hits array passes an empty list, but an end passes null.
                Drag.Move(Hits(m["hits"]) ?? new List<JsonNode>(), x, y);
                break;
            case "end":
                // The drop task is stored, not awaited. A new end replaces the previous one.
                LastDrop = Drag.EndAsync(Hits(m["hits"]));
                break;
        }
    }

    /// <summary>
    /// Hits are cloned so they detach from the incoming message. A null entry stays null.
    /// </summary>
    private static List<JsonNode> Hits(JsonNode n) =>
        n is JsonArray a ? a.Select(h => h?.DeepClone()).ToList() : null;

    /// <summary>
    /// Unlike the traffic reader, this also accepts a number and returns its JSON text, so 17
    /// becomes "17".
    /// </summary>
    private static string Text(JsonNode n) => n is JsonValue v ? v.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
        System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
        _ => null,
    } : null;

    private static double? Number(JsonNode n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number && v.TryGetValue(out double d) ? d : null;

    /// <summary>
    /// Builds the page message that switches plan dragging on for an overlay id.
    /// </summary>
    internal static JsonObject DragOnCommand(string id) => new()
    {
        ["cmd"] = "planDragOn",
        ["id"] = id,
    };

    /// <summary>
    /// Builds the matching page message that switches plan dragging off.
    /// </summary>
    internal static JsonObject DragOffCommand(string id) => new()
    {
        ["cmd"] = "planDragOff",
        ["id"] = id,
    };
}
