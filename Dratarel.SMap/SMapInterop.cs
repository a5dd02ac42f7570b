/*
 * Matches the viewer's replies to the calls that wait for them, and writes layer placement and
 * data reading options as JSON objects for the viewer. SMapPendingResults gives each call a rising
 * integer id and a TaskCompletionSource. A reply carrying that id completes the task with its
 * value or fails it with a script error, and Fail or FailAll fail waiters with a given exception.
 * The three option records write only the fields that are set, so a record with every field null
 * becomes an empty object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Result waiters for calls sent to the viewer, keyed by a running id. The
/// viewer's reply completes the waiter; a failure fails one or all of them.
/// </summary>
internal sealed class SMapPendingResults
{
    /// <summary>Pending calls currently waiting.</summary>
    internal int Count => waiting.Count;
    private readonly Dictionary<int, TaskCompletionSource<JsonNode?>> waiting = new();
    private int next;

    /// <summary>Starts a waiter, returning its id and task.</summary>
    internal (int Id, Task<JsonNode?> Task) Start()
    {
        // The increment comes before use, so the first id is 1 and 0 is never handed out.
        int id = ++next;
        // Awaiting code resumes asynchronously instead of running inline inside Complete, Fail or
        // FailAll when the task finishes.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting[id] = tcs;
        return (id, tcs.Task);
    }

    /// <summary>
    /// Completes a waiter from its message's `id`, failing it when the message
    /// carries an `error`. Returns false when nothing was waiting under that id.
    /// </summary>
    internal bool Complete(JsonObject message)
    {
        // Returns false when "id" is missing, is not an integer, or has no waiter; Remove means a
        // second reply with the same id also returns false.
        if (message["id"] is not JsonValue id || !id.TryGetValue(out int key)
            || !waiting.Remove(key, out var tcs))
        {
            return false;
        }
        // The task fails only when "error" is a string; any other form of error falls through to
        // the value branch.
        if (message["error"] is JsonValue err && err.TryGetValue(out string? text))
        {
            tcs.TrySetException(new SMapException(SMapErrorKind.Script, text));
        }
        else
        {
            // The value is cloned so the returned node does not stay attached to the message; a
            // missing "value" completes the task with null.
            tcs.TrySetResult(message["value"]?.DeepClone());
        }
        return true;
    }

    /// <summary>Fails one waiter.</summary>
    internal void Fail(int id, SMapException e)
    {
        if (waiting.Remove(id, out var tcs))
        {
            tcs.TrySetException(e);
        }
    }

    /// <summary>Fails every waiter at once.</summary>
    internal void FailAll(SMapException e)
    {
        // The waiters are copied and the dictionary cleared before any task fails, so code resumed
        // by a failure sees no outstanding waiters.
        var outstanding = waiting.Values.ToList();
        waiting.Clear();
        foreach (var tcs in outstanding)
        {
            tcs.TrySetException(e);
        }
    }
}

/// <summary>
/// Layer placement; every field is optional.
/// </summary>
public sealed record SMapLayerPosition
{
    /// <summary>Place the layer before this layer id.</summary>
    public string? Before { get; init; }

    /// <summary>Among the document's named slots.</summary>
    public SMapSlot? Slot { get; init; }

    /// <summary>Within the same place in that stack.</summary>
    public double? ZIndex { get; init; }

    /// <summary>The wire object.</summary>
    public JsonObject ToJson()
    {
        // Before and Slot cannot both be set; this throws InvalidArgument, while ZIndex may be
        // combined with either.
        if (Before != null && Slot != null)
        {
            throw new SMapException(SMapErrorKind.InvalidArgument,
                "give a layer either Before or Slot, not both");
        }
        var json = new JsonObject();
        if (Before != null)
        {
            json["before"] = Before;
        }

        if (Slot is { } slot)
        {
            // The enum is written as the name SMapSlots.Name gives it.
            json["slot"] = SMapSlots.Name(slot);
        }

        if (ZIndex is { } z)
        {
            json["zIndex"] = z;
        }

        return json;
    }
}

/// <summary>
/// How a data file is read: its format and the fields holding position and name.
/// </summary>
public sealed record SMapReadOptions
{
    /// <summary>The data format, normalized on the wire.</summary>
    public string? Format { get; init; }

    /// <summary>The field holding the latitude.</summary>
    public string? Lat { get; init; }

    /// <summary>The field holding the longitude.</summary>
    public string? Lng { get; init; }

    /// <summary>The field holding the name.</summary>
    public string? Name { get; init; }

    public JsonObject ToJson()
    {
        var json = new JsonObject();
        if (Format != null)
        {
            // Only Format is rewritten, through SMapFormats.Normalize; the field names are copied
            // as given.
            json["format"] = SMapFormats.Normalize(Format);
        }

        if (Lat != null)
        {
            json["lat"] = Lat;
        }

        if (Lng != null)
        {
            json["lng"] = Lng;
        }

        if (Name != null)
        {
            json["name"] = Name;
        }

        return json;
    }
}

/// <summary>
/// What a data layer reads and where the layer is placed.
/// </summary>
public sealed record SMapDataOptions
{
    /// <summary>How the data file is read.</summary>
    public SMapReadOptions Read { get; init; } = new();

    /// <summary>Among the document's named slots.</summary>
    public SMapSlot? Slot { get; init; }

    /// <summary>Within the same place in that stack.</summary>
    public double? ZIndex { get; init; }

    /// <summary>
    /// Extra layer keys, such as `filter`, `paint`, `layout`, `minzoom`/`maxzoom`;
    /// the read and placement keys are written over them.
    /// </summary>
    public JsonObject? Layer { get; init; }

    public JsonObject ToJson()
    {
        // Layer is cloned so the caller's object is never changed and its nodes are not given a
        // second parent.
        var json = Layer != null ? (JsonObject)Layer.DeepClone() : new JsonObject();
        // Read keys are written over Layer keys; with Layer {"format":"x","paint":{}} and Format
        // set, "format" takes the normalized Format while "paint" stays.
        foreach (var (key, value) in Read.ToJson())
        {
            // Each value is cloned because it is already attached to the object Read.ToJson
            // returned.
            json[key] = value?.DeepClone();
        }

        // Slot and ZIndex are written last, over any "slot" or "zIndex" given in Layer.
        if (Slot is { } slot)
        {
            json["slot"] = SMapSlots.Name(slot);
        }

        if (ZIndex is { } z)
        {
            json["zIndex"] = z;
        }

        return json;
    }
}
