/*
 * Holds the data for travel-time reach areas: an area with its minutes and polygons, a click
 * record, event args that copy a click's values, and display options with a click callback and a
 * legend. It also defines a colored, ordered band and the legend texts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Reach area: doba dosahu v minutách a její polygony.
/// </summary>
public sealed record SMapReachArea(double Minutes, JsonArray Polygons);

/// <summary>Klik na reach area.</summary>
public sealed record SMapReachAreaClick(string Id, double Minutes, SMapLatLng Position);

/// <summary>Obsah po kliknutí na reach area.</summary>
public sealed class SMapReachAreaClickEventArgs : EventArgs
{
    public SMapReachAreaClickEventArgs(SMapReachAreaClick click) {
        // A null click throws ArgumentNullException before any value is copied.
        ArgumentNullException.ThrowIfNull(click);
        Id = click.Id;
        Minutes = click.Minutes;
        Position = click.Position;
    }

    public string Id { get; }
    public double Minutes { get; }
    public SMapLatLng Position { get; }
}

/// <summary>
/// Every option is nullable, so an option that is not set stays null.
/// </summary>
public sealed record SMapReachAreasOptions
{
    public IReadOnlyList<string>? Colors { get; init; }
    public double? FillOpacity { get; init; }
    public double? OutlineWidth { get; init; }

    public SMapReachAreasLegend? Legend { get; init; }

    public Action<SMapReachAreaClick>? OnClick { get; init; }
}

public sealed record SMapReachBand(double Minutes, string Color, int Order, JsonArray Polygons);

public sealed record SMapReachAreasTexts(string Title, string Within, string Between);
