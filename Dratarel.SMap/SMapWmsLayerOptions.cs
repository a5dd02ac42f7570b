using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Settings for adding a web map service, a WMS server your map asks for images as it pans and zooms.</summary>
/// <remarks>
/// <para>Like a raster layer this serves pictures, so it cannot restyle the basemap.</para>
/// </remarks>
public sealed record SMapWmsLayerOptions
{
    /// <summary>The WMS endpoint URL, without a query string.</summary>
    public required string Url
    {
        get;
        init;
    }

    /// <summary>The name, or comma-separated list of names, of the WMS layer or layers to draw.</summary>
    public required string Layers
    {
        get;
        init;
    }

    /// <summary>The WMS styles to draw the layers with, or <c>null</c> for the server's default.</summary>
    public string? Styles
    {
        get;
        init;
    }

    /// <summary>The image format to ask the server for, such as <c>image/png</c> or <c>image/jpeg</c>.</summary>
    public string? Format
    {
        get;
        init;
    }

    /// <summary>A hint that the returned image has a transparent background, or <c>null</c> to leave it unsaid.</summary>
    public bool? Transparent
    {
        get;
        init;
    }

    /// <summary>The WMS protocol version to request, or <c>null</c> to leave the server to choose.</summary>
    public string? Version
    {
        get;
        init;
    }

    /// <summary>Extra query-string parameters to add to each image request, or <c>null</c> for none.</summary>
    public IDictionary<string, string>? Params
    {
        get;
        init;
    }

    /// <summary>The size in pixels of each image, or <c>null</c> to take the server's default.</summary>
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

    /// <summary>Builds the request body for the <c>POST /map/{id}/layer</c> endpoint.</summary>
    /// <returns>The request body, ready to send.</returns>
    public JsonObject ToJson()
    {
        // Url and Layers are required members, so they are always written first. A null forced
        // past the compiler would be stored as a JSON null.
        JsonObject o = new() { ["url"] = Url, ["layers"] = Layers };
        if (Styles is not null)
        {
            o["styles"] = Styles;
        }

        if (Format is not null)
        {
            o["format"] = Format;
        }

        if (Transparent is { } t)
        {
            o["transparent"] = t;
        }

        if (Version is not null)
        {
            o["version"] = Version;
        }

        // A copy of Params is taken into a fresh object, so later changes to the dictionary do not
        // reach the built body. Any key is accepted, including one that repeats a WMS setting
        // above.
        if (Params is not null)
        {
            JsonObject p = new();
            // Dictionary keys are unique, so each assignment adds a new property and none is
            // overwritten. An empty dictionary still writes "params": {}.
            foreach ((string key, string value) in Params)
            {
                p[key] = value;
            }

            o["params"] = p;
        }

        if (TileSize is { } size)
        {
            o["tileSize"] = size;
        }

        // Bounds is left out because WMS options have no bounds, so that check never runs here.
        // Only the Slot and Before conflict can throw, and by then the WMS keys are already set.
        SMapRasterLayerOptions.Common(o, Attribution, Slot, Before, ZIndex, Opacity, MinZoom, MaxZoom);
        return o;
    }
}
