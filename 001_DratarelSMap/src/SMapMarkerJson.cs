/*
 * Validates application markers and turns them into GeoJSON point records that the page renders as
 * HTML. Check rejects a bad marker when it is added. ImageName, Html and Properties fill each
 * record, and Collection gathers the records. Options reads the same "html", "z", "opacity" and
 * "tooltip" properties back out of each record, so those key names must stay the same on both
 * sides. IdProperty ties a tapped record back to its marker's id.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratarel.SMap;

/// <summary>
/// How a marker becomes page records: the records ride a GeoJSON source, each carrying its
/// marker's html and settings. Not part of the public API.
/// </summary>
internal static class SMapMarkerJson
{
    // The prefix of the layer a set of markers is shown in, one per anchor.
    internal const string LayerPrefix = "smap-markers:";

    // The record property that holds its marker's id, so a tap finds the marker that was tapped.
    internal const string IdProperty = "smap_marker";

    /// <summary>
    /// Each anchor gets its own layer, whose name is the prefix plus the page's word for that
    /// anchor.
    /// </summary>
    internal static string Layer(SMapAnchor anchor) => LayerPrefix + SMapNativeCommands.Anchor(anchor);

    /// <summary>
    /// Every declared anchor, in order of underlying value, so a caller can set up one layer for
    /// each.
    /// </summary>
    internal static IEnumerable<SMapAnchor> Anchors => (SMapAnchor[])Enum.GetValues(typeof(SMapAnchor));

    // Checked here rather than on the page so a wrong marker fails where it was made.
    internal static void Check(SMapMarker m)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (string.IsNullOrEmpty(m.Id)) throw new ArgumentException("sMap: a marker needs an id", nameof(m));
        // NaN is tested on its own because every comparison with NaN is false, so Math.Abs(NaN) >
        // 90 would let it through; an infinity fails the range test. For example, latitude 91
        // throws, while longitude -180 is accepted.
        if (double.IsNaN(m.Position.Lat) || double.IsNaN(m.Position.Lng) || Math.Abs(m.Position.Lat) > 90
            || Math.Abs(m.Position.Lng) > 180)
            throw new ArgumentException("sMap: a marker's position is latitude -90..90 and longitude -180..180",
                nameof(m));
        // A marker with neither image nor label would render an empty div.
        if (m.Image is null && m.ImageName is null && m.Label is null)
            throw new ArgumentException("sMap: a marker needs an image or a label", nameof(m));
        // A zero-length byte array is rejected, but a null Image is fine when ImageName or Label
        // is set.
        if (m.Image is { Length: 0 }) throw new ArgumentException("sMap: a marker's image is empty", nameof(m));
        if (m.Opacity < 0 || m.Opacity > 1 || double.IsNaN(m.Opacity))
            throw new ArgumentException("sMap: a marker's opacity is 0–1", nameof(m));
        foreach (var size in new[] { m.ImageWidth, m.ImageHeight })
        {
            // A null size leaves the image at its own size, because Html then writes no width or
            // height; a given size must be above 0 and at most 1024.
            if (size is { } s && !(s > 0 && s <= 1024))
                throw new ArgumentException("sMap: a marker's image size is 1–1024 pixels", nameof(m));
        }
        if (m.Label is { } label)
        {
            // The text is required because Html writes it into the label div.
            if (label.Text is null) throw new ArgumentException("sMap: a marker label needs text", nameof(m));
            // Colours go into the style attribute unescaped, so each non-null one must match
            // CssColor; null colours are skipped.
            foreach (var colour in new[] { label.Color, label.Background, label.BorderColor })
                if (colour is not null && !CssColor.IsMatch(colour))
                    throw new ArgumentException($"sMap: \"{colour}\" is not a colour", nameof(m));
            if (!(label.FontSize > 0 && label.FontSize <= 96))
                throw new ArgumentException("sMap: a label's font size is 1–96", nameof(m));
            // The pattern `is <= 0` lets a null MaxWidth pass and rejects only a given width of
            // zero or less.
            if (label.PaddingX < 0 || label.PaddingY < 0 || label.CornerRadius < 0
                || label.MaxWidth is <= 0)
                throw new ArgumentException("sMap: a label's sizes are not negative", nameof(m));
        }
    }

    // A raster is named by the digest of its bytes so the same image always has the same name.
    internal static string? ImageName(SMapMarker m) =>
        m.Image is null ? m.ImageName : "smap-marker-" + Convert.ToHexString(SHA256.HashData(m.Image))[..16].ToLowerInvariant();

    // `imageUrl` turns an image name into the URL the page loads it from, and is called only for
    // a marker that has an image.
    internal static string Html(SMapMarker m, Func<string, string> imageUrl)
    {
        var html = new StringBuilder();
        // A flex column puts the image above the label, both centred horizontally.
        html.Append("<div class=\"smap-app-marker\" style=\"display:flex;flex-direction:column;align-items:center;"
            + "cursor:pointer;user-select:none;-webkit-user-select:none");
        // The translate is written only for a non-zero offset; for example, (-3.5, 0) gives
        // "translate(-3.5px,0px)".
        if (m.OffsetX != 0 || m.OffsetY != 0)
            html.Append(";transform:translate(").Append(Px(m.OffsetX)).Append(',').Append(Px(m.OffsetY)).Append(')');
        html.Append("\">");
        // ImageName(m) is not null here: a set Image yields its digest name, and otherwise
        // ImageName itself is set.
        if (m.Image is not null || m.ImageName is not null)
        {
            // The URL is escaped because it sits inside a double-quoted attribute.
            html.Append("<img src=\"").Append(SMapNativeCommands.Escape(imageUrl(ImageName(m)!))).Append(
                "\" alt=\"\" draggable=\"false\" style=\"display:block;pointer-events:none");
            if (m.ImageWidth is { } width) html.Append(";width:").Append(Px(width));
            if (m.ImageHeight is { } height) html.Append(";height:").Append(Px(height));
            html.Append("\">");
        }
        if (m.Label is { } label)
        {
            // CSS font shorthand with weight, size in points and line height. FontSize 11 without
            // Bold gives "400 11pt/1.25 …".
            html.Append("<div style=\"pointer-events:none;font:")
                .Append(label.Bold ? "600 " : "400 ").Append(Num(label.FontSize))
                .Append("pt/1.25 system-ui,-apple-system,'Segoe UI',sans-serif");
            html.Append(";color:").Append(label.Color);
            if (label.Background is not null) html.Append(";background:").Append(label.Background);
            if (label.BorderColor is not null) html.Append(";border:1px solid ").Append(label.BorderColor);
            // CSS padding shorthand takes the vertical value first, then the horizontal one.
            html.Append(";padding:").Append(Px(label.PaddingY)).Append(' ').Append(Px(label.PaddingX));
            html.Append(";border-radius:").Append(Px(label.CornerRadius));
            // With a MaxWidth the text wraps and is centred; without one it stays on a single
            // line.
            html.Append(label.MaxWidth is { } maxWidth
                ? ";max-width:" + Px(maxWidth) + ";white-space:normal;text-align:center" : ";white-space:nowrap");
            // The gap is added only when an image sits above the label.
            if (m.Image is not null || m.ImageName is not null) html.Append(";margin-top:2px");
            html.Append("\">").Append(SMapNativeCommands.Escape(label.Text)).Append("</div>");
        }
        html.Append("</div>");
        return html.ToString();
    }

    // The GeoJSON a marker set renders, its records carrying the marker's html and settings.
    internal static JsonObject Collection(IEnumerable<SMapMarker> markers, Func<string, string> imageUrl) =>
        new JsonObject
        {
            ["type"] = "FeatureCollection",
            ["features"] = new JsonArray(markers.Select(m => (JsonNode)new JsonObject
            {
                // The feature id matches the marker id. GeoJSON coordinates go longitude first,
                // then latitude.
                ["type"] = "Feature",
                ["id"] = m.Id,
                ["geometry"] = new JsonObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = new JsonArray(m.Position.Lng, m.Position.Lat),
                },
                ["properties"] = Properties(m, imageUrl),
            }).ToArray()),
        };

    // A tooltip is written only when the marker has one.
    private static JsonObject Properties(SMapMarker m, Func<string, string> imageUrl)
    {
        var properties = new JsonObject
        {
            [IdProperty] = m.Id,
            ["html"] = Html(m, imageUrl),
            ["z"] = m.ZIndex,
            ["opacity"] = m.Opacity,
        };
        // Options reads a missing tooltip as null, so a marker without one shows none.
        if (m.Tooltip is not null) properties["tooltip"] = m.Tooltip;
        return properties;
    }

    // The one options value every anchor's markers are shown with.
    internal static SMapMarkerOptions Options(SMapAnchor anchor, Action<SMapFeature>? onTap, bool tooltips) =>
        new(p => p["html"] is JsonValue v && v.TryGetValue<string>(out var html) ? html : "")
        {
            Anchor = anchor,
            IdProperty = IdProperty,
            ZIndex = SMapFeatureValue<int>.FromProperty("z", 0),
            Opacity = SMapFeatureValue<double>.FromProperty("opacity", 1),
            Tooltip = tooltips ? new SMapTooltip(p => p["tooltip"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null) : null,
            OnTap = onTap,
        };

    private static string Px(double d) => Num(d) + "px";

    /// <summary>
    /// Formats with at most three decimals and no trailing zeros, using the invariant culture so
    /// CSS always gets a point: 2.50 gives "2.5", 1.2344 gives "1.234", 4 gives "4".
    /// </summary>
    private static string Num(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts hex of 3–8 digits, rgb/rgba and hsl/hsla with only digits, dots, percent signs,
    /// spaces and commas (hsl also allows the letters of "deg"), or one bare word of 3–20 letters.
    /// No match can contain a quote or semicolon, so a colour cannot end its style declaration.
    /// </summary>
    private static readonly Regex CssColor = new(
        @"^(#[0-9a-fA-F]{3,8}|rgba?\(\s*[0-9.%\s,]+\)|hsla?\(\s*[0-9.%deg\s,]+\)|[a-zA-Z]{3,20})$",
        RegexOptions.CultureInvariant);
}
