/*
 * Wraps one draw tool and keeps its own copy of the shape collection, so Command can rebuild the
 * tool with the current shapes. Changes from the page (Changed) and calls to Set both replace that
 * copy. Calls to the page go through the host under the tool's id and stop once Destroy has run.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

namespace Dratarel.SMap.Hosting;

/// <summary>
/// One native draw tool. The feature collection keeps the shapes available
/// after teardown and whenever the tool command is rebuilt.
/// </summary>
internal sealed class SMapDrawToolHost
{
    private readonly SMapWebViewHost host;
    private readonly SMapDrawOptions options;
    private JsonObject shapes;
    private bool destroyed;
    internal SMapDrawToolHost(SMapWebViewHost host, string id, SMapDrawOptions options)
    {
        this.host = host;
        Id = id;
        this.options = options;
        // The given features are cloned so later edits don't affect the caller's options. Without
        // them the tool starts from an empty FeatureCollection.
        shapes = (JsonObject)options.Features?.DeepClone() ?? new JsonObject
        {
            ["type"] = "FeatureCollection", ["features"] = new JsonArray()
        };
    }

    internal string Id { get; }

    internal JsonObject Command() => new()
    {
        ["cmd"] = "native", ["op"] = "drawTool", ["tool"] = Id,
        ["options"] = SMapNativeCommands.Draw(options, shapes)
    };

    internal event Action<SMapDrawEvent> Change;
    internal event Action<SMapDrawingEvent> DrawingChange;
    internal void Drawing(SMapDrawingEvent e)
    {
        options.OnDrawing?.Invoke(e);
        DrawingChange?.Invoke(e);
    }

    internal void Changed(SMapDrawEvent e)
    {
        // The stored copy is updated before the callbacks run, so a GetAll made inside them
        // already sees the new shapes.
        shapes = (JsonObject)e.Features.DeepClone();
        options.OnChange?.Invoke(e);
        Change?.Invoke(e);
    }

    internal void Call(string method, params JsonNode[] args)
    {
        if (destroyed)
            return;
        host.DrawCall(Id, method, new JsonArray(args));
    }

    internal JsonObject GetAll() => (JsonObject)shapes.DeepClone();

    internal void Set(JsonObject features)
    {
        // Separate clones are stored and sent, because a JsonNode can have only one parent. After
        // Destroy the local copy still updates, even though the call is dropped.
        shapes = (JsonObject)features.DeepClone();
        Call("set", features.DeepClone());
    }

    internal async Task<string> SelectionAsync()
    {
        if (destroyed)
            return null;
        // Replies that are not a JsonValue give null.
        return (await host.DrawAskAsync(Id, "selection") as JsonValue)?.ToString();
    }

    internal void Destroy()
    {
        if (destroyed) return;
        // Destroy is sent before the flag is set, because Call returns early once destroyed is
        // true.
        Call("destroy");
        destroyed = true;
        host.ForgetDrawTool(Id);
    }
}
