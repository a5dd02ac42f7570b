/*
 * Reads the reach-area dataset once from an embedded resource and exposes its default colours,
 * fill opacity, outline width, legend position and per-language legend texts. Bands accepts JSON
 * text, a list of reach areas or a parsed node. It groups polygons under their positive minute
 * value in a sorted dictionary. Each band then gets a colour cycled from the palette and a number
 * counting down from the band count. Legend turns those bands, in the same rising order, into one
 * localised line each. Language chooses the text set that Texts and Legend read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratarel.SMap;

/// <summary>Reach areas' colour bands and localised legend texts, from the dataset shipped with the
/// package. It merges a data set into colour bands and derives the legend's lines.</summary>
public static class SMapReachAreas
{
  // Loaded once.
  private static readonly System.Lazy<JsonObject> SpecNode = new(() =>
  {
    using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SMap.reach-areas.json") ?? throw new InvalidOperationException("sMap: reach-areas.json is missing from the package");
    using StreamReader r = new(s);
    // Lazy<T> runs this factory on the first read of SpecNode.Value. A missing resource raises
    // InvalidOperationException at that point, and the resource text must parse to a JSON object.
    return JsonNode.Parse(r.ReadToEnd())!.AsObject();
  });

  private const string NotReach = "sMap: reach areas are an isochrone answer or a list of {minutes, polygons}";

  /// <summary>A fresh copy of the dataset, so a caller cannot alter the copy the library uses.</summary>
  public static JsonObject Spec => (JsonObject)SpecNode.Value.DeepClone();

  /// <summary>
  /// Defaults and AllTexts return the shared node itself rather than a copy, so they stay private;
  /// the public Default properties read only values out of it.
  /// </summary>
  private static JsonObject Defaults => (JsonObject)SpecNode.Value["defaults"]!;
  private static JsonObject AllTexts => (JsonObject)SpecNode.Value["texts"]!;
  public static IReadOnlyList<string> DefaultColors => Defaults["colors"]!.AsArray().Select(n => (string)n!).ToList();
  public static double DefaultFillOpacity => Defaults["fillOpacity"]!.GetValue<double>();
  public static double DefaultOutlineWidth => Defaults["outlineWidth"]!.GetValue<double>();
  public static string DefaultLegend => (string)Defaults["legend"]!;

  /// <summary>The language the legend's texts use for a BCP 47 language tag: a Chinese tag picks the
  /// script its region uses (zh-Hans or zh-Hant), unknown or empty tags are English.</summary>
  public static string Language(string? tag)
  {
    // A null or empty tag becomes "en", and underscores become hyphens so "zh_TW" matches like
    // "zh-TW". For example "zh-HK" gives zh-Hant and "zh-CN" gives zh-Hans.
    var t = (string.IsNullOrEmpty(tag) ? "en" : tag).ToLowerInvariant().Replace('_', '-');
    if (Regex.IsMatch(t, "^zh-(hant|tw|hk|mo)")) return "zh-Hant";
    if (t.StartsWith("zh", StringComparison.Ordinal)) return "zh-Hans";
    // Only the primary subtag is looked up, so "pt-BR" gives "pt" when the texts have a "pt" entry
    // and "en" otherwise.
    var s = t.Split('-')[0];
    return AllTexts.ContainsKey(s) ? s : "en";
  }

  /// <summary>The legend's texts in the language a BCP 47 language tag uses.</summary>
  public static SMapReachAreasTexts Texts(string? tag)
  {
    // Each language entry holds title, within and between texts; Legend fills the placeholders of
    // within and between.
    var t = AllTexts[Language(tag)]!.AsObject();
    return new((string)t["title"]!, (string)t["within"]!, (string)t["between"]!);
  }

  /// <summary>The colour bands drawn from a reach areas' data set: a FeatureCollection of filled
  /// areas — each feature one contour time, its polygons merged into that time's polygons — or a list
  /// of {minutes, polygons}. Bands in rising minutes order, empty times left out, a colour per band
  /// cycling through colors. Anything else raises.</summary>
  public static IReadOnlyList<SMapReachBand> Bands(string json, IReadOnlyList<string>? colors = null)
  {
    JsonNode data;
    // Null input and malformed JSON both surface as ArgumentException with the same message, with
    // the parse error kept as the inner exception. A document that is just null parses to a null
    // node, which the node overload rejects with that message too.
    try { data = JsonNode.Parse(json ?? throw new ArgumentException(NotReach))!; }
    catch (JsonException e) { throw new ArgumentException(NotReach, e); }
    return Bands(data, colors);
  }

  /// <summary>As the json form, for a list of reach areas already built.</summary>
  public static IReadOnlyList<SMapReachBand> Bands(IEnumerable<SMapReachArea> areas, IReadOnlyList<string>? colors = null)
    => Bands(ListJson(areas), colors);

  /// <summary>As the json form, for a document already parsed, which may be a feature collection too.</summary>
  public static IReadOnlyList<SMapReachBand> Bands(JsonNode data, IReadOnlyList<string>? colors = null)
  {
    // A null or empty colour list falls back to the dataset's default colours.
    var palette = colors is { Count: > 0 } ? colors : DefaultColors;
    // Keys sort ascending, so equal minutes coming from different features or items merge into one
    // band.
    var by = new SortedDictionary<double, JsonArray>(); // the distinct minutes in order; each time's areas
    // take checks minutes before it looks at polygons. An area with bad minutes raises even when
    // it has no polygons, while valid minutes with no polygons add nothing.
    void take(JsonNode? minutes, IEnumerable<JsonNode?> polygons)
    {
      var m = MinutesOf(minutes);
      // Minutes 15 or "15" give 15; zero, negative, NaN, infinite, unparsable or missing minutes
      // raise.
      if (m == null || double.IsNaN(m.Value) || double.IsInfinity(m.Value) || m.Value <= 0) throw new ArgumentException("sMap: a reach area without minutes");
      var list = polygons.ToList();
      if (list.Count == 0) return;
      if (!by.TryGetValue(m.Value, out var arr)) by[m.Value] = arr = [];
      // Each polygon is cloned because a JsonNode can have only one parent, and adding the
      // original would fail while it still belongs to the input document.
      foreach (var p in list) arr.Add(p?.DeepClone());       // every area collected into its minute's polygons
    }
    // A FeatureCollection without a features array falls through to the array branch, which it
    // does not match, so it raises NotReach.
    if (data is JsonObject fc && Str(fc["type"]) == "FeatureCollection"
      && fc["features"] is JsonArray features)
      foreach (var f in features.OfType<JsonObject>())
      {
        // Features whose geometry is neither Polygon nor MultiPolygon, or that lack coordinates,
        // are skipped without their contour being read.
        var polygons = PolygonsOf(f["geometry"]);
        if (polygons.Count > 0) take((f["properties"] as JsonObject)?["contour"], polygons);
      }
    else if (data is JsonArray arr2)
      foreach (var item in arr2)
      {
        // Every list item must be an object, while a missing or non-array polygons value counts as
        // no polygons.
        if (item is not JsonObject area) throw new ArgumentException(NotReach);
        take(area["minutes"], (area["polygons"] as JsonArray) ?? Enumerable.Empty<JsonNode?>());
      }
    else throw new ArgumentException(NotReach);
    // This also raises when every area had no polygons.
    if (by.Count == 0) throw new ArgumentException("sMap: no reach area in the data");
    var minutes = by.Keys.ToList();                          // in rising order
    // Minutes 30, 10 and 20 with colours A, B and C give the bands 10/A/3, 20/B/2 and 30/C/1. A
    // fourth band would reuse A.
    return minutes.Select((m, i) => new SMapReachBand(m, palette[i % palette.Count], minutes.Count - i, by[m])).ToList();
  }

  /// <summary>The legend's lines, nearest first, in the language a BCP 47 language tag uses. The
  /// numbers are each band's ends.</summary>
  public static IReadOnlyList<string> Legend(IReadOnlyList<SMapReachBand> bands, string? tag)
  {
    ArgumentNullException.ThrowIfNull(bands);
    var t = Texts(tag);
    // This relies on the bands being in rising order as Bands returns them. Bands at 10 and 20
    // give the within text with {minutes}=10, then the between text with {from}=10 and {to}=20.
    return bands.Select((b, i) => i == 0 ? t.Within.Replace("{minutes}", Number(b.Minutes), StringComparison.Ordinal)
      : t.Between.Replace("{from}", Number(bands[i - 1].Minutes), StringComparison.Ordinal).Replace("{to}", Number(b.Minutes), StringComparison.Ordinal)).ToList();
  }

  /// <summary>A number as the legend words it — the invariant round-trip form.</summary>
  public static string Number(double v) => v.ToString("R", CultureInfo.InvariantCulture);

  // A list of reach areas as a list of {minutes, polygons}, keeping every polygons array even when empty.
  private static JsonArray ListJson(IEnumerable<SMapReachArea> areas)
  {
    ArgumentNullException.ThrowIfNull(areas);
    // A null area raises ArgumentException. Null polygons become an empty array, which Bands then
    // drops.
    var arr = new JsonArray();
    foreach (var a in areas)
      arr.Add(a is null ? throw new ArgumentException(NotReach) : new JsonObject { ["minutes"] = a.Minutes, ["polygons"] = a.Polygons?.DeepClone() ?? new JsonArray() });
    return arr;
  }

  // A node's text, or null.
  private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

  // minutes: a number, or a number's text.
  private static double? MinutesOf(JsonNode? n)
  {
    // An object, an array or a missing node gives null, which take reports as missing minutes.
    if (n is not JsonValue v) return null;
    if (v.TryGetValue<double>(out var d)) return d;
    // Text is trimmed and parsed with the invariant culture, so " 7.5 " gives 7.5 but "7,5" gives
    // null.
    return v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
  }

  // The polygons of a contour feature's geometry: a Polygon's coordinates, or each of a MultiPolygon's.
  private static List<JsonNode?> PolygonsOf(JsonNode? geometry)
  {
    if (geometry is not JsonObject g || g["coordinates"] is not JsonArray c) return [];
    // A Polygon contributes its coordinates array as one polygon, and a MultiPolygon contributes
    // each of its polygon arrays.
    return Str(g["type"]) switch { "Polygon" => [c], "MultiPolygon" => c.ToList(), _ => [] };
  }
}
