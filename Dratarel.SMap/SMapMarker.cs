/*
 * Describes app-placed map markers and turns them into what the map backend consumes. SMapMarker
 * and SMapMarkerLabel are immutable records built with init properties, and SMapMarkerJson holds
 * the static helpers that work on them. Check validates a marker and throws on the first broken
 * rule. Collection does not call Check itself; it calls Html for each marker to build one GeoJSON
 * FeatureCollection. Options builds per-anchor registration settings whose readers look up the
 * same property keys ("html", "z", "opacity", "tooltip" and IdProperty) that Collection writes, so
 * the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratarel.SMap
{
    /// <summary>
    /// An image on the map — a photo, a diagram, a plan — pinned to a place, optionally with a
    /// label. This is for a **handful of app-specified things**: a photo marker where the user
    /// tapped, the source and destination shots, a label over a hand-drawn place.
    /// <para>
    /// For anything bulk use <see cref="SMapFeature" />. A marker is written out as HTML and laid
    /// over the map: placing a few is cheap, placing thousands is not what it is for.
    /// </para>
    /// So <see cref="Image" /> takes the **raw file bytes** — a JPEG or a PNG, say — not decoded
    /// pixels and not a drawing.
    /// </summary>
    public sealed record SMapMarker(string Id, SMapLatLng Position)
    {
        /// <summary>
        /// Backs Opacity so that a marker which never sets it starts fully opaque at 1; Check
        /// refuses anything outside 0–1.
        /// </summary>
        private double _opacity = 1;

        /// <summary>
        /// The raw image file bytes — PNG or JPEG. The image is filed under a name derived from
        /// these bytes. Provide either this or <see cref="ImageName" />.
        /// </summary>
        public byte[]? Image { get; init; }

        /// <summary>
        /// The name of an image already available to the page. Provide either this or
        /// <see cref="Image" />.
        /// </summary>
        public string? ImageName { get; init; }

        /// <summary>How wide the image is drawn, in pixels; null keeps its natural size. 1–1024.</summary>
        public double? ImageWidth { get; init; }

        /// <summary>How tall the image is drawn; null keeps its natural height. 1–1024.</summary>
        public double? ImageHeight { get; init; }

        /// <summary>Text on the marker, drawn below the image (or alone, if there is no image).</summary>
        public SMapMarkerLabel? Label { get; init; }

        /// <summary>Which part of the marker sits exactly on <see cref="Position" /> — a pin's "tip".</summary>
        public SMapAnchor Anchor { get; init; }

        /// <summary>Nudges the marker right, in CSS pixels (negative goes left).</summary>
        public double OffsetX { get; init; }

        /// <summary>Nudges the marker down, in CSS pixels (negative goes up).</summary>
        public double OffsetY { get; init; }

        /// <summary>The order markers draw in.</summary>
        public int ZIndex { get; init; }

        /// <summary>
        /// Copied into the feature's "opacity" property by Collection, and read back by Options
        /// with 1 as the fallback.
        /// </summary>
        public double Opacity
        {
            get => _opacity;
            init => _opacity = value;
        }

        /// <summary>The browser's native tooltip — shown only when tooltips are enabled.</summary>
        public string? Tooltip { get; init; }

        /// <summary>Free data the marker carries.</summary>
        public JsonObject? Properties { get; init; }

        /// <summary>Runs when the marker is tapped.</summary>
        public Action<SMapMarker>? OnTap { get; init; }
    }

    /// <summary>
    /// The text of a marker, styled. A polite colour scheme is given, so a label is legible on a
    /// photo or a diagram without saying anything; say any of them to change it.
    /// </summary>
    public sealed record SMapMarkerLabel(string Text)
    {
        /// <summary>
        /// These defaults apply unless overridden; a null Background or BorderColor drops that
        /// declaration from the HTML, and Check only tests colours that are not null.
        /// </summary>
        public string? Color { get; init; } = "#111827";
        public string? Background { get; init; } = "#ffffff";
        public string? BorderColor { get; init; } = "#d1d5db";

        /// <summary>In points (pt). 1–96; an out-of-range size is refused, not substituted.</summary>
        public double FontSize { get; init; } = 12;

        /// <summary>
        /// Selects font weight 600 instead of 400 in the generated style.
        /// </summary>
        public bool Bold { get; init; }

        /// <summary>The top and bottom margin inside the box, in CSS pixels. Not negative.</summary>
        public double PaddingY { get; init; } = 2;

        /// <summary>The side margins, in CSS pixels. Not negative.</summary>
        public double PaddingX { get; init; } = 6;

        /// <summary>Not negative.</summary>
        public double CornerRadius { get; init; } = 4;

        /// <summary>
        /// Where the text wraps, in CSS pixels — longer than this and it breaks onto another line.
        /// Null keeps it on one line.
        /// </summary>
        public double? MaxWidth { get; init; }
    }

    /// <summary>
    /// Validates markers, renders them to HTML and GeoJSON, and supplies the matching layer
    /// options; it keeps no state of its own.
    /// </summary>
    internal static class SMapMarkerJson
    {
        /// <summary>
        /// What a marker layer is registered under. It is a prefix because there is one layer per
        /// <see cref="SMapAnchor" />.
        /// </summary>
        internal const string LayerPrefix = "smap-markers:";

        /// <summary>The feature property the marker's id travels in.</summary>
        internal const string IdProperty = "smap_marker";

        /// <summary>
        /// Gives one layer name per anchor, so markers with different anchors are registered under
        /// separate layers.
        /// </summary>
        internal static string Layer(SMapAnchor anchor) => LayerPrefix + SMapNativeCommands.Anchor(anchor);

        /// <summary>The anchors sMap registers one layer each for — <see cref="Layer" /> for each.</summary>
        internal static IEnumerable<SMapAnchor> Anchors => Enum.GetValues<SMapAnchor>();

        /// <summary>
        /// Throws ArgumentException naming parameter m at the first rule that fails; a marker that
        /// passes returns normally.
        /// </summary>
        internal static void Check(SMapMarker m)
        {
            ArgumentNullException.ThrowIfNull(m);
            if (string.IsNullOrEmpty(m.Id))
                throw new ArgumentException("sMap: a marker needs an id", nameof(m));
            // NaN needs its own test because Math.Abs(NaN) > 90 is false; an infinity is caught by
            // the range comparison.
            if (double.IsNaN(m.Position.Lat) || double.IsNaN(m.Position.Lng) || Math.Abs(m.Position.Lat) > 90
                || Math.Abs(m.Position.Lng) > 180)
                throw new ArgumentException("sMap: a marker's position is latitude -90..90 and longitude -180..180", nameof(m));
            // At least one of image bytes, image name or label must be present, otherwise there
            // would be nothing to draw.
            if (m.Image is null && m.ImageName is null && m.Label is null)
                throw new ArgumentException("sMap: a marker needs an image or a label", nameof(m));
            // Null bytes are allowed when a name or label is given, but an empty array is refused.
            if (m.Image is { Length: 0 })
                throw new ArgumentException("sMap: a marker's image is empty", nameof(m));
            // NaN fails both relational tests, so the extra double.NaN pattern is what rejects it.
            if (m.Opacity is < 0 or > 1 or double.NaN)
                throw new ArgumentException("sMap: a marker's opacity is 0–1", nameof(m));
            // A null size means natural size and is skipped; NaN or 0 fails the "> 0 and <= 1024"
            // pattern and throws.
            foreach (var size in new[] { m.ImageWidth, m.ImageHeight })
                if (size is { } px && px is not (> 0 and <= 1024))
                    throw new ArgumentException("sMap: a marker's image size is 1–1024 pixels", nameof(m));
            if (m.Label is { } label)
            {
                if (label.Text is null)
                    throw new ArgumentException("sMap: a marker label needs text", nameof(m));
                // Colours are inserted into the style attribute without escaping, so each non-null
                // one must match CssColor.
                foreach (var colour in new[] { label.Color, label.Background, label.BorderColor })
                    if (colour is not null && !CssColor.IsMatch(colour))
                        throw new ArgumentException($"sMap: \"{colour}\" is not a colour", nameof(m));
                // The pattern also rejects NaN and 0; 96 is the largest size accepted.
                if (label.FontSize is not (> 0 and <= 96))
                    throw new ArgumentException("sMap: a label's font size is 1–96", nameof(m));
                // The "is <= 0" pattern does not match null, so a missing MaxWidth passes while 0
                // or a negative width is refused.
                if (label.PaddingX < 0 || label.PaddingY < 0 || label.CornerRadius < 0
                    || label.MaxWidth is <= 0)
                    throw new ArgumentException("sMap: a label's sizes are not negative", nameof(m));
            }
        }

        // A colour goes in a style="..." attribute: nothing in it that would end the attribute, open
        // another element, or be read as CSS syntax.
        private static readonly Regex CssColor =
            new(@"^(#[0-9a-fA-F]{3,8}|rgba?\(\s*[0-9.%\s,]+\)|hsla?\(\s*[0-9.%deg\s,]+\)|[a-zA-Z]{3,20})$",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// The name an image is filed under — a change to the bytes is a change to the name, so the
        /// browser never shows a picture that is out of date. An image given by name keeps its name.
        /// </summary>
        internal static string ImageName(SMapMarker m) => m.Image is null
            ? m.ImageName!
            : "smap-marker-" + Convert.ToHexString(SHA256.HashData(m.Image))[..16].ToLowerInvariant();

        /// <summary>The HTML a marker is, as it is laid over the map.</summary>
        internal static string Html(SMapMarker m, Func<string, string> imageUrl)
        {
            var html = new System.Text.StringBuilder();
            html.Append("<div class=\"smap-app-marker\" "
                + "style=\"display:flex;flex-direction:column;align-items:center;cursor:pointer;"
                + "user-select:none;-webkit-user-select:none");
            // Skipped when both offsets are zero; OffsetX 3 and OffsetY -2.5 give
            // "transform:translate(3px,-2.5px)".
            if (m.OffsetX != 0 || m.OffsetY != 0)
                html.Append(";transform:translate(").Append(Px(m.OffsetX)).Append(',').Append(Px(m.OffsetY)).Append(')');
            html.Append("\">");
            // An image is drawn when bytes or a name is given; either way ImageName(m) supplies
            // the name passed to the caller's imageUrl.
            if (m.Image is not null || m.ImageName is not null)
            {
                // The URL is escaped because it goes inside an attribute; pointer-events:none on
                // the image lets taps reach the outer div.
                html.Append("<img src=\"").Append(SMapNativeCommands.Escape(imageUrl(ImageName(m))))
                    .Append("\" alt=\"\" draggable=\"false\" style=\"display:block;pointer-events:none");
                if (m.ImageWidth is { } width) html.Append(";width:").Append(Px(width));
                if (m.ImageHeight is { } height) html.Append(";height:").Append(Px(height));
                html.Append("\">");
            }
            if (m.Label is { } label)
            {
                // Builds the font shorthand: weight, size in points, line-height 1.25, then the
                // font stack; a plain 12pt label gives "400 12pt/1.25 system-ui,...".
                html.Append("<div style=\"pointer-events:none;font:")
                    .Append(label.Bold ? "600 " : "400 ").Append(Num(label.FontSize))
                    .Append("pt/1.25 system-ui,-apple-system,'Segoe UI',sans-serif");
                html.Append(";color:").Append(label.Color);
                if (label.Background is not null) html.Append(";background:").Append(label.Background);
                if (label.BorderColor is not null) html.Append(";border:1px solid ").Append(label.BorderColor);
                // CSS padding shorthand takes the vertical value first, so the defaults give
                // "padding:2px 6px".
                html.Append(";padding:").Append(Px(label.PaddingY)).Append(' ').Append(Px(label.PaddingX));
                html.Append(";border-radius:").Append(Px(label.CornerRadius));
                // With MaxWidth the text wraps and centres within that width; without it the label
                // stays on a single line.
                html.Append(label.MaxWidth is { } max ? ";max-width:" + Px(max) + ";white-space:normal;text-align:center" : ";white-space:nowrap");
                // Adds a 2px gap only when there is an image above the label.
                if (m.Image is not null || m.ImageName is not null) html.Append(";margin-top:2px");
                // The label text is HTML-escaped, unlike the colours, which rely on Check's
                // pattern.
                html.Append("\">").Append(SMapNativeCommands.Escape(label.Text)).Append("</div>");
            }
            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>The markers as one GeoJSON collection — a Point per marker at its position, with
        /// its id, HTML, z-order, opacity and tooltip as properties.</summary>
        internal static JsonObject Collection(IEnumerable<SMapMarker> markers, Func<string, string> imageUrl)
        {
            var features = new JsonArray();
            // The sequence is enumerated once, and each marker becomes one Feature in input order.
            foreach (var m in markers)
            {
                // These keys are the ones Options reads back, so renaming one here breaks the
                // matching reader there.
                var properties = new JsonObject
                {
                    [IdProperty] = m.Id,
                    ["html"] = Html(m, imageUrl),
                    ["z"] = m.ZIndex,
                    ["opacity"] = m.Opacity,
                };
                // The key is left out when there is no tooltip, so the tooltip reader in Options
                // returns null for that feature.
                if (m.Tooltip is not null) properties["tooltip"] = m.Tooltip;

                var geometry = new JsonObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = new JsonArray(m.Position.Lng, m.Position.Lat),
                };
                // The id is written both as the feature id and in the IdProperty property, which
                // Options names as the id source.
                features.Add(new JsonObject
                {
                    ["type"] = "Feature",
                    ["id"] = m.Id,
                    ["geometry"] = geometry,
                    ["properties"] = properties,
                });
            }
            return new JsonObject { ["type"] = "FeatureCollection", ["features"] = features };
        }

        /// <summary>The registration options a set of markers shares — one for each
        /// <see cref="SMapAnchor" />.</summary>
        internal static SMapMarkerOptions Options(SMapAnchor anchor, Action<SMapFeature>? onTap, bool tooltips) => new(
            p =>
            {
                // The backend reads the html back out of the properties it holds.
                return p["html"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
            })
        {
            // The constructor's html reader returns "" when the property is missing or not a
            // string; ZIndex and Opacity fall back to 0 and 1, and Tooltip stays null unless
            // tooltips are enabled.
            Anchor = anchor,
            IdProperty = IdProperty,
            ZIndex = SMapFeatureValue<int>.FromProperty("z", 0),
            Opacity = SMapFeatureValue<double>.FromProperty("opacity", 1),
            Tooltip = tooltips
                ? new SMapTooltip(p => (p["tooltip"] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var t) == true ? t : null)
                : null,
            OnTap = onTap,
        };

        /// <summary>
        /// Appends "px" to the Num form, so 6 becomes "6px" and -2.5 becomes "-2.5px".
        /// </summary>
        private static string Px(double d) => Num(d) + "px";

        /// <summary>
        /// Always uses a dot as the decimal separator and at most three decimals with no trailing
        /// zeros: 2 gives "2", 1.23456 gives "1.235".
        /// </summary>
        private static string Num(double d) => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
