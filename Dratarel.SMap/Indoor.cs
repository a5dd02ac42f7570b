/*
 * Immutable records describe an indoor map: a venue reference with its default level, an anchor
 * placing a floor by latitude, longitude, rotation and scale, per-level details, the payload
 * source, fill/outline styling and a clicked feature. The records nest rather than call each
 * other: each level carries an anchor, the style holds looks for levels, obstacles and named
 * types, and a click pairs a feature's properties with a map position. The source record is meant
 * to be built through its three factories, each filling one arm and leaving the other properties
 * null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Identifies an indoor site (venue) together with the level shown by default.
/// </summary>
/// <remarks>
/// <paramref name="Level"/> is the <em>default</em> level shown until the user switches.
/// </remarks>
public sealed record SMapIndoorRef(string Id, string Level);

/// <summary>
/// Where the floor sits in the world and how it is placed: coordinates, rotation in degrees and scale.
/// </summary>
/// <remarks>
/// <c>Scale</c> defaults to <c>1</c> (real size) and <c>RotationDeg</c> to <c>0</c>.
/// </remarks>
public sealed record SMapIndoorAnchor(double Lat, double Lon, double RotationDeg = 0, double Scale = 1)
{
    /// <summary>The default anchor: zero coordinates, no rotation, real size.</summary>
    public static readonly SMapIndoorAnchor Local = new SMapIndoorAnchor(0, 0);
}

/// <summary>
/// One storey of a venue: its id, ordinal, kind, building and anchor.
/// </summary>
public sealed record SMapIndoorLevel(string Id, double Ordinal, string Kind, string Building, SMapIndoorAnchor Anchor);

/// <summary>
/// The indoor payload source. Each factory sets exactly one arm: a starter payload, a URL, or a venue.
/// Use <see cref="FromGeoJson"/>, <see cref="FromUrl"/>, <see cref="FromSite"/>.
/// </summary>
public sealed record SMapIndoorSource
{
    /// <summary>An inline starter payload.</summary>
    public JsonObject? GeoJson { get; init; }

    /// <summary>A URL returning GeoJSON.</summary>
    public Uri? Url { get; init; }

    /// <summary>Headers for <see cref="Url"/>.</summary>
    public IReadOnlyDictionary<string, string>? Headers { get; init; }

    /// <summary>A venue id.</summary>
    public string? Site { get; init; }

    /// <summary>
    /// Stores the JsonObject reference passed in, not a copy, so later changes to that object are
    /// seen through this source.
    /// </summary>
    public static SMapIndoorSource FromGeoJson(JsonObject geojson) => new() { GeoJson = geojson };

    /// <summary>
    /// Headers go with the URL arm only; omitting them leaves Headers null rather than an empty
    /// dictionary, so readers of this arm must handle null.
    /// </summary>
    public static SMapIndoorSource FromUrl(Uri url, IReadOnlyDictionary<string, string>? headers = null) =>
        new() { Url = url, Headers = headers };

    /// <summary>
    /// Sets only Site from a venue id. The properties are init-only, so a with-expression can still
    /// add another arm; the one-arm rule holds only for values built by these factories.
    /// </summary>
    public static SMapIndoorSource FromSite(string site) => new() { Site = site };
}

/// <summary>One fill/outline pair.</summary>
public sealed record SMapIndoorLook(string? Fill = null, string? Outline = null);

/// <summary>
/// The indoor styling vocabulary. Every field is optional; unset fields stay null.
/// </summary>
public sealed record SMapIndoorStyle
{
    /// <summary>Fill/outline pair for levels.</summary>
    public SMapIndoorLook? Level { get; init; }

    /// <summary>Fill/outline pair for obstacles.</summary>
    public SMapIndoorLook? Obstacle { get; init; }

    /// <summary>Optional per-type fill/outline map.</summary>
    public IReadOnlyDictionary<string, SMapIndoorLook>? Types { get; init; }
}

/// <summary>
/// The clicked indoor feature: its id, its full properties and the clicked position.
/// </summary>
public sealed record SMapIndoorClick(string Id, JsonObject Feature, SMapLatLng Position);
