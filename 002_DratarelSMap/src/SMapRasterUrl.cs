/*
 * Builds raster addresses for a map node: an XYZ PNG tile template, a TileJSON address and a WMTS
 * GetCapabilities address. Each one trims the node and gets its query from SMapStyleUrl.Query. The
 * tile and TileJSON addresses also normalize the style. The query is appended only when it is
 * non-empty.
 */
using System;

namespace Dratarel.SMap;

/// <summary>
/// Cesta pro standardní rastrové clienty.
/// </summary>
public static class SMapRasterUrl
{
    /// <summary>
    /// XYZ PNG. Jazyk, token i API klíč jdou do query.
    /// </summary>
    public static string Build(Uri node, string style, string? language = null, bool retina = false, string? apiKey = null, string? token = null) {
        var normalized = SMapStyleName.Normalize(style);
        var query = SMapStyleUrl.Query(language, token, apiKey);
        // The doubled braces leave literal {z}/{x}/{y} placeholders for the client to fill. Retina
        // puts @2x before .png, giving for example .../{z}/{x}/{y}@2x.png?...
        return $"{SMapNodeSelector.Trim(node)}/v1/raster/{normalized}/{{z}}/{{x}}/{{y}}{(retina ? "@2x" : "")}.png{(query.Length > 0 ? "?" + query : "")}";
    }

    public static Uri TileJson(Uri node, string style, string? language = null, string? apiKey = null, string? token = null) {
        var normalized = SMapStyleName.Normalize(style);
        var query = SMapStyleUrl.Query(language, token, apiKey);
        return new Uri($"{SMapNodeSelector.Trim(node)}/v1/raster/{normalized}.json{(query.Length > 0 ? "?" + query : "")}");
    }

    /// <summary>WMTS GetCapabilities.</summary>
    public static Uri WmtsCapabilities(Uri node, string? apiKey = null, string? token = null) {
        var query = SMapStyleUrl.Query(null, token, apiKey);
        // SERVICE and REQUEST already open the query, so any extra keys are joined with & rather
        // than ?.
        return new Uri($"{SMapNodeSelector.Trim(node)}/v1/raster/wmts?SERVICE=WMTS&REQUEST=GetCapabilities{(query.Length > 0 ? "&" + query : "")}");
    }
}
