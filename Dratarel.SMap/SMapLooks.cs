namespace Dratarel.SMap;

/// <summary>
/// The slice of <see cref="SMapPointOptions.Look"/> that picks how the marker draws.
/// All axes are optional; only the set ones are forwarded to the add-marker call.
/// </summary>
public sealed record SMapPointLook
{
 /// <summary>
 /// Forwarded as the marker <c>color</c>. Accepts a CSS color, a numeric
 /// <c>0xRRGGBB</c> (sent as <c>#RRGGBB</c>), or a <c>${feature:field}</c> /
 /// <c>${day:idx}</c> template resolved per marker.
 /// </summary>
 public string? Color { get; init; }

 /// <summary>
 /// Forwarded as the marker <c>radius</c>. Leave unset to keep the engine's
 /// default size; values are point radius in CSS pixels.
 /// </summary>
 public double? Radius { get; init; }

 /// <summary>
 /// Forwarded as the marker <c>strokeColor</c>. Same accepted forms as
 /// <see cref="Color"/>; leave unset for the engine's default outline.
 /// </summary>
 public string? StrokeColor { get; init; }

 /// <summary>
 /// Forwarded as the marker <c>strokeWidth</c>. Pair it with <see cref="StrokeColor"/>;
 /// the engine uses a thin default outline when only the color is set.
 /// </summary>
 public double? StrokeWidth { get; init; }

 /// <summary>
 /// Forwarded as the marker <c>opacity</c>. Use <c>0..1</c>; values outside that
 /// range still flow through but the engine clamps the rendered opacity.
 /// </summary>
 public double? Opacity { get; init; }

 /// <summary>
 /// Forwarded as the marker <c>iconColor</c>. Same accepted forms as
 /// <see cref="Color"/>; only takes effect when an icon is set, and tints the
 /// icon glyph independently of the marker <see cref="Color"/>.
 /// </summary>
 public string? IconColor { get; init; }
}

/// <summary>
/// Visual style for every feature on a line overlay. All axes are optional;
/// only the set ones are forwarded to the add-line call.
/// </summary>
public sealed record SMapLineLook
{
 /// <summary>
 /// Forwarded as the line <c>color</c>. Same accepted forms as
 /// <see cref="SMapPointLook.Color"/>.
 /// </summary>
 public string? Color { get; init; }

 /// <summary>
 /// Forwarded as the line <c>width</c>. Values are stroke width in CSS pixels.
 /// </summary>
 public double? Width { get; init; }

 /// <summary>
 /// Forwarded as the line <c>opacity</c>. Use <c>0..1</c>; engines clamp out-of-range values.
 /// </summary>
 public double? Opacity { get; init; }
}

/// <summary>
/// Visual style for every feature on a polygon overlay. All axes are optional;
/// only the set ones are forwarded to the add-polygon call. The platform
/// requires both <c>fill</c> and <c>outline</c>, so the bridge always sends
/// an even dimmed fallback if <see cref="Fill"/> isn't set.
/// </summary>
public sealed record SMapPolygonLook
{
 /// <summary>
 /// Forwarded as the polygon <c>fill</c>. Same accepted forms as
 /// <see cref="SMapPointLook.Color"/>. When unset, the bridge substitutes a
 /// default dimmed color so the <c>fill</c> argument stays satisfied.
 /// </summary>
 public string? Fill { get; init; }

 /// <summary>
 /// Forwarded as the polygon <c>opacity</c>. Use <c>0..1</c>; engines clamp out-of-range values.
 /// </summary>
 public double? Opacity { get; init; }

 /// <summary>
 /// Forwarded as the polygon <c>outline</c>. Same accepted forms as
 /// <see cref="SMapPointLook.Color"/>; only takes effect when
 /// <see cref="OutlineWidth"/> is also set, matching the native APIs.
 /// </summary>
 public string? Outline { get; init; }

 /// <summary>
 /// Forwarded as the polygon <c>outlineWidth</c>. Values are pixels; only
 /// honored on the engine when an outline color is also set.
 /// </summary>
 public double? OutlineWidth { get; init; }
}

/// <summary>
/// Optional directional arrow marks drawn along every feature on a line overlay.
/// Tencent-only for now. Pass to <see cref="SMapLineOptions.Arrows"/> to enable.
/// </summary>
public sealed record SMapLineArrows
{
 /// <summary>
 /// Forwarded as the engine <c>arrows.gap</c>. Pixel spacing between successive
 /// arrows along the line; smaller values put more arrows on the route. Default
 /// <c>80</c>.
 /// </summary>
 public double Spacing { get; init; } = 80;

 /// <summary>
 /// Forwarded as the engine <c>arrows.share</c>. Cap the arrow count when the
 /// route is dense. Leave unset to keep every spacing crossing eligible.
 /// </summary>
 public double? Share { get; init; }

 /// <summary>
 /// Forwarded as the engine <c>arrows.size</c>. Arrow size in pixels; should grow
 /// with line weight. Default <c>14</c>.
 /// </summary>
 public double Size { get; init; } = 14;

 /// <summary>
 /// Forwarded as the engine <c>arrows.color</c>. Same accepted forms as
 /// <see cref="SMapPointLook.Color"/>. Most callers leave this unset so the
 /// arrow inherits from the parent <see cref="SMapLineLook.Color"/>.
 /// </summary>
 public string? Color { get; init; }

 /// <summary>
 /// Forwarded as the engine <c>arrows.opacity</c>. <c>0</c> hides the arrows
 /// while keeping the spacing reserved; <c>1</c> is fully opaque. Default <c>0.8</c>.
 /// </summary>
 public double Opacity { get; init; } = 0.8;
}

/// <summary>
/// Knobs that only apply to features on polygon overlays whose
/// <see cref="SMapPolygonOptions.Mode"/> is <see cref="SMapPolygonMode.Circle"/>.
/// </summary>
public sealed record SMapCircleOptions
{
 /// <summary>
 /// Forwarded as the synthesized circle's <c>radius</c> in meters. Accepts a
 /// constant number, a <c>${field}</c> / <c>${day:idx}</c> template that
 /// resolves per feature at render time, or a function evaluated per feature
 /// when the layer's data is sent to the page.
 /// </summary>
 public SMapFeatureValue<double> Radius { get; init; } =
  SMapFeatureValue<double>.FromProperty("radius", 0.0);

 /// <summary>
 /// Number of ring vertices synthesized around the circle's center.
 /// Higher values produce a smoother outline at modest perf cost; the
 /// platform's outline cap is ~64 so the default of 64 is a reasonable
 /// max for visual smoothness without burning marker budget on the map.
 /// </summary>
 public int Steps { get; init; } = 64;

 /// <summary>
 /// Forwarded as the synthesized circle's ordinary <c>fill</c> /
 /// <c>opacity</c> / <c>outline</c> / <c>outlineWidth</c> polygon styling.
 /// </summary>
 public SMapPolygonOptions Area { get; init; } = new();
}

/// <summary>
/// Per-image options forwarded as the trailing third argument to
/// <c>addIcon(name, base64, options)</c> when registering a custom marker
/// image on the active engine.
///
/// <para>Leave properties at their platform defaults when in doubt. Tweak
/// <see cref="Sdf"/> only for SVG images where you want to recolor header-less
/// SVGs from JavaScript via <c>getStyle('color')</c> instead of CSS.</para>
/// </summary>
public sealed record SMapImageOptions
{
 /// <summary>
 /// Pixel ratio applied when rasterising the image, forwarded as
 /// <c>pixelRatio</c>. The base64 bitmap is drawn at
 /// <c>svg width / pixelRatio</c>, which means a higher ratio produces a
 /// physically smaller marker on screen for the same source image. Default
 /// <c>1</c>; bump it (for example <c>2</c>) to shrink a chunky source PNG
 /// without re-encoding.
 /// </summary>
 public double PixelRatio { get; init; } = 1;

 /// <summary>
 /// Forwarded as <c>sdf</c>. When <c>true</c>, headerless SVG icons in
 /// embedded markers can be recolored from JavaScript via
 /// <c>getStyle('color')</c>. Default <c>false</c>.
 /// </summary>
 public bool Sdf { get; init; }
}

/// <summary>
/// Optional tuning for <see cref="SMapClient.Export"/>. All fields default to
/// the platform's own defaults so the call behaves identically to giving nil.
/// </summary>
public sealed record SMapExportOptions
{
 /// <summary>
 /// Output MIME type. Accepts the typed <see cref="SMapExportFormat"/> constants
 /// <see cref="SMapExportFormat.Png"/>, <see cref="SMapExportFormat.Jpeg"/>, and
 /// <see cref="SMapExportFormat.Webp"/>; the wire form strings the Swift / Kotlin
 /// bridges receive are <c>image/png</c>, <c>image/jpeg</c>, <c>image/webp</c>.
 /// </summary>
 public SMapExportFormat Format { get; init; }

 /// <summary>
 /// JPEG / WebP encode quality in <c>[0, 1]</c>, forwarded as
 /// <c>exportQuality</c>. The native bridge maps to the encoder's
 /// <c>Bitmap.CompressFormat</c> quality on Android and equivalent
 /// <c>imageCompressionQuality</c> on Swift. Ignored by PNG. Default <c>0.92</c>;
 /// pass <c>1.0</c> for max-fidelity export, lower for smaller files.
 /// </summary>
 public double Quality { get; init; } = 0.92;

 /// <summary>
 /// Output pixel ratio, forwarded as <c>exportPixelRatio</c>. Multiplies the
 /// engine canvas dimensions before encode; <c>2</c> doubles the output
 /// resolution end-to-end and is the recommended setting for print-quality
 /// exports without a GPU-bound <c>resize()</c>. Defaults to the device
 /// pixel ratio when left null, matching the active engine's native default.
 /// </summary>
 public double? PixelRatio { get; init; }

 /// <summary>
 /// Background color painted behind the map before encoding, forwarded as
 /// <c>exportBackground</c>. Accepts a CSS color name (<c>"white"</c>,
 /// <c>"transparent"</c>, <c>"black"</c>) or a <c>#RRGGBB</c> string. Most
 /// callers pass a theme-matching neutral so the exported tile fades cleanly
 /// into a document or prompt instead of leaving a transparent halo. Leave
 /// unset for the platform default (transparent for PNG).
 /// </summary>
 public string? Background { get; init; }
}
