/*
 * Describes one offline region and checks it as it is built. The single-box constructor throws
 * ArgumentNullException for a null box and otherwise passes it on as a one-item list to the
 * many-box constructor. That constructor throws ArgumentException, before any property is set, for
 * a bad id, an empty, oversized or null-holding box list, a flipped or out-of-range box, or zooms
 * outside 0–24. Layers is set only through its init accessor, which passes the list through
 * SMapTileSources.OfflineLayers. The other members work from the stored boxes: Envelope, Contains
 * and Area, which Pick ranks regions by, plus value equality over every field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratarel.SMap;

/// <summary>
/// What one held map is: which boxes it covers, which zooms to keep, which style and what
/// language to draw it in.
/// </summary>
public sealed record SMapOfflineRegion
{
    /// <summary>The library's bound: at most this many boxes in one backup.</summary>
    public const int MaxParts = 32;

    /// <summary>Holds an id to the library's naming rule: 1–64 letters, digits, '_', '.' or '-'.</summary>
    private static readonly System.Text.RegularExpressions.Regex IdPattern =
        new(@"^[A-Za-z0-9._-]{1,64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Starts empty so Layers is never null when a region is built without setting it.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> layers = System.Array.Empty<string>();

    /// <summary>A region of a single box.</summary>
    public SMapOfflineRegion(string id, SMapBounds bounds, int minZoom = 0, int? maxZoom = null,
                             string style = "light", string language = null)
        : this(id, bounds is null ? throw new System.ArgumentNullException(nameof(bounds)) : new[] { bounds },
              minZoom, maxZoom, style, language) { }

    /// <summary>A region of up to <see cref="MaxParts"/> boxes; every argument is checked here.</summary>
    public SMapOfflineRegion(string id, System.Collections.Generic.IEnumerable<SMapBounds> bounds,
                             int minZoom = 0, int? maxZoom = null, string style = "light",
                             string language = null)
    {
        // A null id is refused here too; IsValidId applies the same test for callers that want to
        // check first.
        if (id is null || !IdPattern.IsMatch(id))
            throw new System.ArgumentException("sMap: a region id is 1–64 letters, digits, '-', '_' or '.'", nameof(id));
        System.ArgumentNullException.ThrowIfNull(bounds);
        // The sequence is copied once, so a lazy source is walked a single time and later changes
        // to the caller's collection do not reach Bounds.
        var boxes = bounds.ToList();
        if (boxes.Count == 0)
            throw new System.ArgumentException("sMap: a region needs at least one box", nameof(bounds));
        // Example: 33 boxes throw, while 32 are accepted.
        if (boxes.Count > MaxParts)
            throw new System.ArgumentException($"sMap: a region has at most {MaxParts} boxes", nameof(bounds));
        foreach (var b in boxes)
        {
            // A null box among the others is an ArgumentException, not an ArgumentNullException,
            // and it names the whole bounds argument.
            if (b is null)
                throw new System.ArgumentException("sMap: a region's box is null", nameof(bounds));
            // Written as not-less-than so a NaN edge also fails, since every comparison with NaN
            // is false; a box crossing the antimeridian, with west above east, is refused too.
            if (!(b.West < b.East) || !(b.South < b.North))
                throw new System.ArgumentException("sMap: a region's west is below its east and its south below its north", nameof(bounds));
            // Example: a box with east 181 or south -91 throws.
            if (b.West < -180 || b.East > 180 || b.South < -90 || b.North > 90)
                throw new System.ArgumentException("sMap: a region's box lies within -180..180, -90..90", nameof(bounds));
        }
        // Example: a minZoom of -1 or 25 throws, while 0 and 24 pass.
        if (minZoom is < 0 or > 24)
            throw new System.ArgumentException("sMap: minZoom is 0–24", nameof(minZoom));
        // A null maxZoom passes without a check; a given one must lie from minZoom to 24, so equal
        // zooms such as 10 and 10 are valid.
        if (maxZoom is { } max && (max < minZoom || max > 24))
            throw new System.ArgumentException("sMap: maxZoom is minZoom–24", nameof(maxZoom));
        Id = id;
        Bounds = boxes.AsReadOnly();
        MinZoom = minZoom;
        MaxZoom = maxZoom;
        // A null style is normalized as light.
        Style = SMapStyleName.Normalize(style ?? "light");
        // An empty or whitespace language is stored as null, which leaves the choice to the
        // library.
        Language = string.IsNullOrWhiteSpace(language) ? null : language;
    }

    /// <summary>What the region is called.</summary>
    public string Id { get; }

    /// <summary>
    /// The boxes the backup covers, in the order they were given. West, south, east, north each.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SMapBounds> Bounds { get; }
    /// <summary>At least 0 to at most 24.</summary>
    public int MinZoom { get; }
    /// <summary>At least minZoom to at most 24.</summary>
    public int? MaxZoom { get; }
    /// <summary>The style name, normalized.</summary>
    public string Style { get; }
    /// <summary>The language the server names in what it serves, or nothing to leave it to the library.</summary>
    public string Language { get; }

    /// <summary>
    /// The extra style layers held in the region's library, as <see cref="SMapTileSources.OfflineLayers"/>
    /// leaves them. Carried in <c>region.json</c> so a backup reads back with what it was had with.
    /// </summary>
    /// <example><c>poi</c></example>
    public System.Collections.Generic.IReadOnlyList<string> Layers
    {
        get => layers;
        // The list given at init passes through OfflineLayers and is stored as a read-only copy,
        // so what a region holds is OfflineLayers' result rather than the caller's list.
        init => layers = SMapTileSources.OfflineLayers(value).ToList().AsReadOnly();
    }

    /// <summary>The box around all of the region's boxes.</summary>
    public SMapBounds Envelope => new(Bounds.Min(b => b.West), Bounds.Min(b => b.South),
                                      Bounds.Max(b => b.East), Bounds.Max(b => b.North));

    /// <summary>Whether <paramref name="lat"/>, <paramref name="lng"/> lies within any of the region's boxes.</summary>
    public bool Contains(double lat, double lng) =>
        Bounds.Any(b => lat >= b.South && lat <= b.North && lng >= b.West && lng <= b.East);

    /// <summary>The summed area of the boxes in square degrees, which is what a region is ranked by.</summary>
    public double Area => Bounds.Sum(b => (b.East - b.West) * (b.North - b.South));

    /// <summary>Whether <paramref name="id"/> is one the library will keep under.</summary>
    public static bool IsValidId(string id) => id is not null && IdPattern.IsMatch(id);

    /// <summary>Equal where every value is, the boxes and the layers compared in order.</summary>
    public bool Equals(SMapOfflineRegion other) =>
        other is not null && Id == other.Id && MinZoom == other.MinZoom && MaxZoom == other.MaxZoom
        && Style == other.Style && Language == other.Language
        && Bounds.SequenceEqual(other.Bounds) && Layers.SequenceEqual(other.Layers);

    /// <summary>
    /// Hashes the box count rather than every box, and leaves out Layers; records equal under
    /// Equals still hash alike, since every part hashed here is also compared there.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, MinZoom, MaxZoom, Style, Language, Bounds.Count);
}
