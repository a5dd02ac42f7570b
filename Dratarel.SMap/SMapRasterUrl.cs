/*
 * Builds raster addresses for a map node: an XYZ PNG tile template, a TileJSON address and a WMTS
 * GetCapabilities address. Each one trims the node and gets its query from SMapStyleUrl.Query. The
 * tile and TileJSON addresses also normalize the style. The query is appended only when it is
 * non-empty.
 */
using System;

namespace Dratarel.SMap;

/// <summary>URLs of the node's raster surfaces — the XYZ template, the per-style TileJSON and
/// the WMTS GetCapabilities document.</summary>
public static class SMapRasterUrl
{
    /// <summary>The XYZ template with the {z}/{x}/{y} placeholders left literal (plus @2x for
    /// retina); an unknown style is a SMapException, never an empty template.</summary>
    public static string Build(
        Uri node,
        string style,
        string? language = null,
        bool retina = false,
        string? apiKey = null,
        string? token = null)
    {
        string name = SMapStyleName.Normalize(style);
        string trail = SMapStyleUrl.Query(language, token, apiKey);
        // The double braces give literal {z}/{x}/{y} in the template, e.g.
        // <node>/v1/raster/dark/{z}/{x}/{y}@2x.png?lang=en.
        return $"{SMapNodeSelector.Trim(node)}/v1/raster/{name}/{{z}}/{{x}}/{{y}}{(retina ? "@2x" : "")}.png" +
               (trail.Length > 0 ? "?" + trail : "");
    }

    /// <summary>The per-style TileJSON of the same renderer; the <c>token</c> parameter travels
    /// too.</summary>
    public static Uri TileJson(Uri node, string style, string? language = null,
        string? apiKey = null, string? token = null)
    {
        string name = SMapStyleName.Normalize(style);
        string trail = SMapStyleUrl.Query(language, token, apiKey);
        return new Uri(
            $"{SMapNodeSelector.Trim(node)}/v1/raster/{name}.json" + (trail.Length > 0 ? "?" + trail : ""));
    }

    /// <summary>The WMTS GetCapabilities URL, with the token and key parameters appended when
    /// given.</summary>
    public static Uri WmtsCapabilities(Uri node, string? apiKey = null, string? token = null)
    {
        string trail = SMapStyleUrl.Query(null, token, apiKey);
        // The URL already has a query string, so extra parameters are joined with '&' rather than
        // '?'.
        return new Uri($"{SMapNodeSelector.Trim(node)}/v1/raster/wmts?SERVICE=WMTS&REQUEST=GetCapabilities" +
                       (trail.Length > 0 ? "&" + trail : ""));
    }
}
