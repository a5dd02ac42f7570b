/*
 * Names the road-attribute overlay groups by the strings sent on the wire, with fixed group lists.
 * It also defines the overlay's options record and the data a road click carries. Normalize
 * reduces any group selection to known names in All's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

public static class SMapRoadAttributeGroups
{
  public const string Oneway = "oneway";
  public const string TurnRestrictions = "turn_restrictions";
  public const string Limits = "limits";
  public const string NoTrucks = "no_trucks";
  public const string TrucksDestination = "trucks_destination";
  public const string Toll = "toll";
  public const string DestinationOnly = "destination_only";
  public const string Ferry = "ferry";
  public const string SpeedLimits = "speed_limits";
  public const string RoutingSpeeds = "routing_speeds";

  /// <summary>
  /// All fixes the order Normalize returns. General omits no_trucks, trucks_destination,
  /// destination_only and routing_speeds, while Truck omits only the last two.
  /// </summary>
  public static readonly IReadOnlyList<string> All = [Oneway, TurnRestrictions, Limits, NoTrucks, TrucksDestination, Toll, DestinationOnly, Ferry, SpeedLimits, RoutingSpeeds];
  public static readonly IReadOnlyList<string> General = [Oneway, TurnRestrictions, Limits, Toll, Ferry, SpeedLimits];
  public static readonly IReadOnlyList<string> Truck = [Oneway, TurnRestrictions, Limits, NoTrucks, TrucksDestination, Toll, Ferry, SpeedLimits];

  public static IReadOnlyList<string> Normalize(IEnumerable<string>? groups)
  {
    // ["toll","oneway","toll","x"] gives ["oneway","toll"]: duplicates and unknown names drop,
    // matching is case-sensitive, and null gives an empty list.
    var wanted = new HashSet<string>(groups ?? [], StringComparer.Ordinal);
    return All.Where(wanted.Contains).ToList();
  }
}

public sealed record SMapRoadAttributesOptions
{
  /// <summary>
  /// Off keeps every other default. Enabled, Control and Info default to true, and the remaining
  /// properties default to null.
  /// </summary>
  public static readonly SMapRoadAttributesOptions Off = new() { Enabled = false };
  public bool Enabled { get; init; } = true;
  public IReadOnlyList<string>? Groups { get; init; }
  public string? Detail { get; init; }
  public SMapToolPosition? Position { get; init; }
  public bool Control { get; init; } = true;
  public bool Info { get; init; } = true;
}

public sealed record SMapRoadAttributeFact(string Id, string Label, string Value);

/// <summary>
/// Each property returns its constructor argument as given, including the road, turn and speeds
/// objects, which are not copied.
/// </summary>
public sealed class SMapRoadAttributeClickEventArgs(
  double? longitude,
  double? latitude,
  double? x,
  double? y,
  string title,
  IReadOnlyList<SMapRoadAttributeFact> rows,
  JsonObject road,
  JsonObject turn,
  JsonObject speeds) : EventArgs
{
  public double? Longitude => longitude;
  public double? Latitude => latitude;
  public double? X => x;
  public double? Y => y;
  public string Title => title;
  public IReadOnlyList<SMapRoadAttributeFact> Rows => rows;
  public JsonObject Road => road;
  public JsonObject Turn => turn;
  public JsonObject Speeds => speeds;
}
