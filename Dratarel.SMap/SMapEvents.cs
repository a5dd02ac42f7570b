using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>A whole-map event.</summary>
public sealed record SMapEvent(string Type)
{
    /// <summary>
    /// Kind defaults to the enum's zero value when not set, independent of the Type string.
    /// </summary>
    public SMapEventType Kind { get; init; }
    public SMapLatLng? Position { get; init; }
    public SMapPixel? Point { get; init; }
    public SMapLatLng? Center { get; init; }
    public double? Zoom { get; init; }
    public double? Bearing { get; init; }
    public double? Pitch { get; init; }
    public SMapUnavailableReason? Reason { get; init; }
    public string? Error { get; init; }
}

/// <summary>A per-layer event.</summary>
public sealed record SMapLayerEvent(string Type, SMapLatLng? Position, SMapPixel? Point);

/// <summary>A rendered feature found at a point. <see cref="Layer"/> is the layer id; <see cref="Feature"/> is the feature as GeoJSON.</summary>
public sealed record SMapFeatureAt(string Layer, JsonObject Feature);

/// <summary>A clustered point in a layer.</summary>
public sealed class SMapClusterInfo(
    string layer,
    long id,
    int count,
    JsonObject? properties,
    SMapLatLng position,
    Func<int?, Task<IReadOnlyList<JsonObject>>> leaves)
{
    /// <summary>
    /// Layer, id and count are fixed at construction and never change afterwards.
    /// </summary>
    public string Layer { get; } = layer; public long Id { get; } = id; public int Count { get; } = count;
    public JsonObject? Properties { get; } = properties; public SMapLatLng Position { get; } = position;
    /// <summary>
    /// Each call invokes the supplied delegate again; a null limit is passed through unchanged for
    /// it to interpret.
    /// </summary>
    public Task<IReadOnlyList<JsonObject>> LeavesAsync(int? limit = null) => leaves(limit);
}

/// <summary>A named state with its look.</summary>
public sealed record SMapState<TLook>(string Name, TLook Look);
