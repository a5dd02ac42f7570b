/*
 * Defines the fixed set of traffic group ids, with a full list, a default subset and a normalizer
 * that reduces any requested selection to known ids in a fixed order. It also defines the records
 * and event data that carry overlay options, combined state, visibility changes, clicks and a
 * single item's details. The types share no state; the group lists are read-only arrays, and the
 * records and event classes only hold the values they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dratarel.SMap;

/// <summary>
/// Well-known <see cref="SMapTrafficFeature.Group"/> values.
/// </summary>
public static class SMapTrafficGroups
{
    /// <summary>Road closure.</summary>
    public const string Closure = "closure";
    
    /// <summary>Incident or accident.</summary>
    public const string Incident = "incident";
    
    /// <summary>Delay.</summary>
    public const string Delay = "delay";
    
    /// <summary>Restriction.</summary>
    public const string Restriction = "restriction";
    
    /// <summary>Roadworks.</summary>
    public const string Construction = "construction";
    
    /// <summary>Snow-related item.</summary>
    public const string Snow = "snow";
    
    /// <summary>Wet-weather item.</summary>
    public const string Wet = "wet";
    
    /// <summary>Any other item.</summary>
    public const string Other = "other";
    
    /// <summary>Speed information.</summary>
    public const string Speed = "speed";
    
    /// <summary>Driving condition.</summary>
    public const string Condition = "condition";
    
    /// <summary>Traffic sign.</summary>
    public const string Sign = "sign";
    
    /// <summary>Camera.</summary>
    public const string Camera = "camera";
    
    /// <summary>Roadside facility.</summary>
    public const string Facility = "facility";

    /// <summary>
    /// Every group id the library knows about.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Closure, Incident, Delay, Restriction, Construction, Snow, Wet, Other,
        Speed, Condition, Sign, Camera, Facility
    };

    /// <summary>
    /// The default filter set. Sign, camera and facility are not included.
    /// </summary>
    public static readonly IReadOnlyList<string> Default = new[]
    {
        Closure, Incident, Delay, Restriction, Construction, Snow, Wet, Other,
        Speed, Condition
    };

    /// <summary>
    /// Drops unknown groups and duplicates, preserving the standard known-group ordering and using
    /// ordinal matching.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> groups)
    {
        // A null argument counts as an empty selection. The set removes duplicates and matches
        // case-sensitively under ordinal comparison, so "Closure" and "closure" are different
        // entries and only the lowercase one is known.
        var requested = new HashSet<string>(groups ?? Array.Empty<string>(), StringComparer.Ordinal);
        // The output order comes from walking All, not from the caller's order, and each known id
        // appears at most once. For example, ["speed", "Closure", "closure", "x", "closure"] gives
        // ["closure", "speed"]: "x" and "Closure" are not in All, and the duplicate collapses.
        // Empty or fully unknown input gives an empty list.
        return All.Where(requested.Contains).ToList();
    }
}

/// <summary>
/// Options for showing the traffic overlay.
/// </summary>
public sealed record SMapTrafficOptions
{
    /// <summary>
    /// Callback that supplies the access token.
    /// </summary>
    public required Func<Task<string>> GetToken { get; init; }

    /// <summary>Whether the overlay appears initially visible. Defaults to false.</summary>
    public bool Shown { get; init; }

    /// <summary>
    /// Optional group selection.
    /// </summary>
    public IReadOnlyList<string>? Groups { get; init; }

    /// <summary>Initial placement.</summary>
    public SMapToolPosition? Position { get; init; }

    /// <summary>
    /// Whether the control is shown. Defaults to true.
    /// </summary>
    public bool Control { get; init; } = true;

    /// <summary>Whether feature info is enabled. Defaults to true.</summary>
    public bool Info { get; init; } = true;
}

/// <summary>Combined overlay state.</summary>
public sealed record SMapTrafficState(bool? Available, bool Shown, IReadOnlyList<string> Groups, bool Open);

/// <summary>Visibility event data.</summary>
public sealed class SMapTrafficEventArgs : EventArgs
{
    /// <summary>
    /// These are get-only properties, so the values fixed at construction cannot change afterwards.
    /// </summary>
    public bool Shown { get; }
    public IReadOnlyList<string> Groups { get; }
    public bool Open { get; }

    /// <summary>
    /// The arguments are assigned directly with no checks, so a null groups list is stored as null.
    /// </summary>
    public SMapTrafficEventArgs(bool shown, IReadOnlyList<string> groups, bool open)
    {
        Shown = shown;
        Groups = groups;
        Open = open;
    }
}

/// <summary>Single-feature click event with the clicked position.</summary>
public sealed class SMapTrafficClickEventArgs : EventArgs
{
    /// <summary>
    /// Id is the only non-nullable value here. Every other value may be null when the click carries
    /// no such data.
    /// </summary>
    public long Id { get; }
    public string? Group { get; }
    public double? Longitude { get; }
    public double? Latitude { get; }
    /// <summary>
    /// X and Y are nullable doubles set only from the constructor.
    /// </summary>
    public double? X { get; }
    public double? Y { get; }

    /// <summary>
    /// Each argument is copied straight into its property with no validation, so nulls and
    /// out-of-range coordinates pass through unchanged.
    /// </summary>
    public SMapTrafficClickEventArgs(long id, string? group, double? longitude, double? latitude, double? x, double? y)
    {
        Id = id;
        Group = group;
        Longitude = longitude;
        Latitude = latitude;
        X = x;
        Y = y;
    }
}

/// <summary>
/// Feed source attribution.
/// </summary>
public sealed record SMapTrafficSource(string? Code, string? Name);

/// <summary>
/// A single traffic item; absent fields are null.
/// </summary>
public sealed record SMapTrafficFeature(long Id,
                                         string? Feed,
                                         string? Group,
                                         string? Subtype,
                                         string? Title,
                                         string? Description,
                                         string? Image,
                                         string? Media,
                                         SMapTrafficSource? Source,
                                         string? Attribution);
