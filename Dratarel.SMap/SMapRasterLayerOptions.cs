using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Settings for adding one of your own raster tile sources to a map.</summary>
/// <remarks>
/// <para>Give either <see cref="Tiles"/> (a list of <c>{z}/{x}/{y}</c> templates) or <see cref="Url"/> (a TileJSON document).
/// Both serve raster tiles as pictures; this is not map data, so a raster layer cannot restyle the basemap.</para>
/// </remarks>
public sealed record SMapRasterLayerOptions
{
    /// <summary>Tile URL templates, each containing <c>{z}</c>, <c>{x}</c>, and <c>{y}</c>.</summary>
    public IList<string>? Tiles
    {
        get;
        init;
    }

    /// <summary>The URL of an external TileJSON document describing the tiles.</summary>
    public string? Url
    {
        get;
        init;
    }

    /// <summary>The size in pixels of each tile; the usual value is 256.</summary>
    public int? TileSize
    {
        get;
        init;
    }

    /// <summary>The attribution shown for the layer, or <c>null</c> to say nothing.</summary>
    public string? Attribution
    {
        get;
        init;
    }

    /// <summary>Where in the map draw order to put the layer, or <c>null</c> to choose on its own.</summary>
    public SMapSlot? Slot
    {
        get;
        init;
    }

    /// <summary>How transparent the layer is, from 0 to 1, or <c>null</c> for fully opaque.</summary>
    public double? Opacity
    {
        get;
        init;
    }

    /// <summary>The id of a layer to draw this one underneath, or <c>null</c> to place it yourself.</summary>
    public string? Before
    {
        get;
        init;
    }

    /// <summary>The stacking order among layers in the same slot, or <c>null</c> to leave it as is.</summary>
    public double? ZIndex
    {
        get;
        init;
    }

    /// <summary>The lowest zoom level at which the layer is shown, or <c>null</c> to show it at the lowest zoom.</summary>
    public double? MinZoom
    {
        get;
        init;
    }

    /// <summary>The highest zoom level at which the layer is shown, or <c>null</c> to show it up to the highest zoom.</summary>
    public double? MaxZoom
    {
        get;
        init;
    }

    /// <summary>The area to show the raster within, as west, south, east, north.</summary>
    public IList<double>? Bounds
    {
        get;
        init;
    }

    /// <summary>Builds the request body for the <c>POST /map/{id}/layer</c> endpoint.</summary>
    /// <returns>The request body, ready to send.</returns>
    public JsonObject ToJson()
    {
        // Tiles alone must be non-empty, but Url only has to be non-null, so an empty string
        // passes this check. When both are null or empty the call fails here before any JSON is
        // built.
        if ((Tiles is null || Tiles.Count == 0) && Url is null)
        {
            throw new SMapException(SMapErrorKind.InvalidArgument, "a raster layer needs Tiles or Url");
        }

        JsonObject o = new();
        // An empty Tiles list is still written when Url is set, so the body can carry both
        // "tiles": [] and "url".
        if (Tiles is not null)
        {
            o["tiles"] = Strings(Tiles);
        }

        if (Url is not null)
        {
            o["url"] = Url;
        }

        if (TileSize is { } size)
        {
            o["tileSize"] = size;
        }

        // Every setting shared with WMS layers goes through Common, so the Slot and Before rule
        // and the bounds length check apply the same way to both layer kinds.
        Common(o, Attribution, Slot, Before, ZIndex, Opacity, MinZoom, MaxZoom, Bounds);
        return o;
    }

    /// <summary>
    /// Each string becomes its own JSON value in list order; duplicates are kept as they are.
    /// </summary>
    internal static JsonArray Strings(IEnumerable<string> list) =>
        new([.. list.Select(s => JsonValue.Create(s))]);

    /// <summary>
    /// Adds the shared placement and visibility keys to o, writing only the settings that are
    /// non-null. It may throw after some keys of o are already set, so a caller that catches the
    /// error holds a part-filled object.
    /// </summary>
    internal static void Common(JsonObject o, string? attribution, SMapSlot? slot, string? before = null, double? zIndex = null, double? opacity = null, double? minZoom = null, double? maxZoom = null, IList<double>? bounds = null)
    {
        // This check runs before anything is written, so a Slot and Before clash leaves o
        // unchanged.
        if (slot is not null && before is not null)
        {
            throw new SMapException(SMapErrorKind.InvalidArgument, "give a layer either Before or Slot, not both");
        }

        if (attribution is not null)
        {
            o["attribution"] = attribution;
        }

        if (slot is { } s)
        {
            o["slot"] = SMapSlots.Name(s);
        }

        if (before is not null)
        {
            o["before"] = before;
        }

        if (zIndex is { } zi)
        {
            o["zIndex"] = zi;
        }

        if (opacity is { } op)
        {
            o["opacity"] = op;
        }

        // The keys "minzoom" and "maxzoom" are all lower case, unlike "tileSize" and "zIndex".
        // Values are passed on without a range check, and MinZoom may exceed MaxZoom.
        if (minZoom is { } min)
        {
            o["minzoom"] = min;
        }

        if (maxZoom is { } max)
        {
            o["maxzoom"] = max;
        }

        if (bounds is not null)
        {
            // Only the count is checked. The order of west, south, east, north and the coordinate
            // ranges are not.
            if (bounds.Count != 4)
            {
                throw new SMapException(SMapErrorKind.InvalidArgument, "bounds are west, south, east, north");
            }

            o["bounds"] = new JsonArray([.. bounds.Select(b => JsonValue.Create(b))]);
        }
    }
}
