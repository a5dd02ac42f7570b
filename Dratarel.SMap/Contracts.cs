/*
 * Immutable records carry map drawing styles, drawing events, search settings and results, and
 * nearest-point answers. They hold data only, set at construction or through init accessors.
 */
namespace Dratarel.SMap;

using System.Text.Json.Nodes;

public sealed record SMapDrawStyle
{
   public string? Color { get; init; } 
   public string? Fill { get; init; } 
   public double? FillOpacity { get; init; } 
   public double? Width { get; init; } 
   public double? Opacity { get; init; } 
   public IReadOnlyList<double>? Dash { get; init; } 
}

public sealed record SMapDrawingEvent(string Mode, JsonObject Feature, double Length, double Area, double? Radius, bool Valid);

public sealed record SMapSearchResult(string Label)
{
   public SMapLatLng? Position { get; init; } 
   public SMapBounds? Bounds { get; init; } 
   public JsonObject? Data { get; init; } 
}

/// <summary>
/// Search is the only required member. It maps query text to an asynchronous list of results.
/// </summary>
public sealed record SMapSearchOptions(Func<string, Task<IReadOnlyList<SMapSearchResult>>> Search)
{
   public Action<SMapSearchResult>? OnPick { get; init; } 
   public string? Placeholder { get; init; } 
   /// <summary>
   /// Unless set in an initializer, the minimum is three characters, the debounce 250 ms and the
   /// duration 1200 ms.
   /// </summary>
   public int MinChars { get; init; } = 3;
   public int? MaxResults { get; init; } 
   public double Zoom { get; init; } = 16;
   public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(250);
   public TimeSpan Duration { get; init; } = TimeSpan.FromMilliseconds(1200);
}

public sealed record SMapNearestPoint(double[] Point, double Distance, int Index, double Along);
