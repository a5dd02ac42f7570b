/*
 * Turns indoor settings into JSON commands and reads indoor layer data back. Levels checks a
 * FeatureCollection and maps each entry of its levels array through SMapIndoorJson.Level.
 * DefaultLevel and ControlOrder then pick a floor and an order from the ordinals. StyleOf lays
 * caller looks over built-in colours, and Join fills each missing fill or outline from a base
 * look. LevelToLatLng and LatLngToLevel use a level's anchor and MmPerDegree, applying scale,
 * rotation and offset in opposite orders. Add builds the addIndoor command from Source and
 * Options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

public static class SMapIndoorHelpers
{
	public const double PublicMinZoom = 16.0;

	/// <summary>
	/// Trim uses this base when LayerUrl or PublicSitesUrl gets a null indoor URL.
	/// </summary>
	public static readonly Uri DefaultIndoorUrl = new("https://indoor.maps.example/v1/indoor");

	public static readonly SMapIndoorLook LevelLook = new("#cbd5e1", "#64748b");

	/// <summary>
	/// StyleOf lays the caller's obstacle look over this one, and the result is the base of every
	/// entry in the type map it returns.
	/// </summary>
	public static readonly SMapIndoorLook ObstacleLook = new("#94a3b8", "#475569");

	/// <summary>
	/// StyleOf always returns every key here, even when the caller gives no types.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, SMapIndoorLook> TypeLooks = new Dictionary<string, SMapIndoorLook>
	{
		["wall"] = new("#475569", "#334155"),
	};

	/// <summary>
	/// The millimetres per degree of latitude and of longitude at a latitude.
	/// </summary>
	public static (double, double) MmPerDegree(double lat)
	{
		// Series in cosines of multiples of the latitude, in metres, scaled to millimetres on
		// return. At latitude 0 every cosine is 1, so perLat = 111132.92 - 559.82 + 1.175 =
		// 110574.275 m and perLng = 111412.84 - 93.5 = 111319.34 m.
		var rad = lat * Math.PI / 180.0;
		var perLat = 111132.92 - 559.82 * Math.Cos(2.0 * rad) + 1.175 * Math.Cos(4.0 * rad);
		var perLng = 111412.84 * Math.Cos(rad) - 93.5 * Math.Cos(3.0 * rad);

		return (perLat * 1000.0, perLng * 1000.0);
	}

	/// <summary>
	/// A point of a level as latitude and longitude. X runs east and Y runs south before the rotation.
	/// </summary>
	public static SMapLatLng LevelToLatLng(SMapIndoorAnchor anchor, double x, double y)
	{
		// A null anchor uses the same fallback as LatLngToLevel, so the two conversions still undo
		// each other.
		var a = anchor ?? SMapIndoorAnchor.Local;
		var (perLat, perLng) = MmPerDegree(a.Lat);
		var rot = a.RotationDeg * Math.PI / 180.0;
		var sin = Math.Sin(rot);
		var cos = Math.Cos(rot);

		// Scale is applied before rotation, and LatLngToLevel divides it out only after undoing
		// the rotation.
		x *= a.Scale;
		y *= a.Scale;

		// Rotates by RotationDeg. At 90 degrees sin = 1 and cos = 0, so east = -y and south = x: a
		// point 1000 mm along X ends up 1000 mm south of the anchor.
		var east = x * cos - y * sin;
		var south = x * sin + y * cos;

		// South is subtracted because latitude grows northward. At anchor latitude 0, south =
		// 110574275 mm gives exactly one degree south.
		return new SMapLatLng(a.Lat - south / perLat, a.Lon + east / perLng);
	}

	/// <summary>
	/// A latitude and longitude as a point of a level.
	/// </summary>
	public static (double, double) LatLngToLevel(SMapIndoorAnchor anchor, double lat, double lng)
	{
		var a = anchor ?? SMapIndoorAnchor.Local;
		var (perLat, perLng) = MmPerDegree(a.Lat);
		// Degree offsets from the anchor are turned back into millimetres. South is negated
		// because a point north of the anchor has a negative south.
		var east = (lng - a.Lon) * perLng;
		var south = -(lat - a.Lat) * perLat;
		var rot = a.RotationDeg * Math.PI / 180.0;
		var sin = Math.Sin(rot);
		var cos = Math.Cos(rot);
		// Applies the transpose of the rotation matrix in LevelToLatLng, which is its inverse.
		var x = east * cos + south * sin;
		var y = -east * sin + south * cos;
		// A scale within 1e-12 of zero counts as 1 so the division stays finite. With such a scale
		// LevelToLatLng maps every point onto the anchor, so there is nothing to invert.
		var scale = Math.Abs(a.Scale) > 1e-12 ? a.Scale : 1.0;

		return (x / scale, y / scale);
	}

	/// <summary>
	/// The levels of an indoor layer.
	/// </summary>
	public static IReadOnlyList<SMapIndoorLevel> Levels(JsonObject layer)
	{
		// A missing type reads as null and fails the check. Features only has to be an array; its
		// entries are not inspected here.
		if ((string)layer["type"] != "FeatureCollection" || layer["features"] is not JsonArray)
		{
			throw new ArgumentException("sMap: an indoor layer is a FeatureCollection");
		}

		// An empty levels array is rejected like a missing one.
		if (layer["levels"] is not JsonArray levels || levels.Count == 0)
		{
			throw new ArgumentException("sMap: an indoor layer needs its levels");
		}

		// A null or non-object entry throws before Level is called. The list keeps file order, and
		// ControlOrder breaks its ties by that order.
		return levels
			.Select(n => SMapIndoorJson.Level(n as JsonObject ?? throw new ArgumentException("sMap: an indoor level is an object")))
			.ToList();
	}

	/// <summary>
	/// The level of ordinal 0, else the lowest one.
	/// </summary>
	public static string DefaultLevel(IEnumerable<(string, double)> levels)
	{
		(string, double)? lowest = null;

		// Returns at the first ordinal exactly 0. Otherwise the strict < keeps the first of
		// several equal lowest ordinals. Ordinals (L1,1),(L2,2),(M,1) give L1, and an empty input
		// gives null.
		foreach (var l in levels)
		{
			if (l.Item2 == 0.0)
			{
				return l.Item1;
			}

			if (lowest is null || l.Item2 < lowest.Value.Item2)
			{
				lowest = l;
			}
		}

		return lowest?.Item1;
	}

	/// <summary>
	/// The level ids from the highest ordinal down, ties in the given order.
	/// </summary>
	public static IReadOnlyList<string> ControlOrder(IEnumerable<(string, double)> levels) => levels
		.Select((l, i) => (l, i))
		.OrderByDescending(x => x.l.Item2)
		.ThenBy(x => x.i)
		.Select(x => x.l.Item1)
		.ToList();

	/// <summary>
	/// The level, obstacle and type looks with the given style laid over the defaults.
	/// </summary>
	public static (SMapIndoorLook, SMapIndoorLook, IReadOnlyDictionary<string, SMapIndoorLook>) StyleOf(SMapIndoorStyle given)
	{
		// A null style or member leaves the built-in look unchanged.
		var level = Join(LevelLook, given?.Level);
		var obstacle = Join(ObstacleLook, given?.Obstacle);
		var types = new Dictionary<string, SMapIndoorLook>(StringComparer.Ordinal);

		// Distinct makes a key found both built in and in the caller's types get one entry.
		foreach (var t in TypeLooks.Keys.Concat(given?.Types?.Keys ?? Enumerable.Empty<string>()).Distinct())
		{
			TypeLooks.TryGetValue(t, out var builtIn);
			SMapIndoorLook own = null;
			given?.Types?.TryGetValue(t, out own);
			// Precedence runs obstacle, then built-in type, then caller type. Take "wall" with a
			// caller obstacle fill of "#000" and a caller wall outline of "#fff": the fill is
			// "#475569", because the built-in beats obstacle, and the outline is "#fff".
			types[t] = Join(Join(obstacle, builtIn), own);
		}

		return (level, obstacle, types);
	}

	/// <summary>
	/// Trailing slashes are dropped so each appended path starts with exactly one slash.
	/// </summary>
	private static string Trim(Uri indoorUrl) => (indoorUrl ?? DefaultIndoorUrl).ToString().TrimEnd('/');

	/// <summary>
	/// Escaping keeps a site containing slashes or spaces inside one path segment.
	/// </summary>
	public static Uri LayerUrl(Uri indoorUrl, string site) => new(Trim(indoorUrl) + "/sites/" + Uri.EscapeDataString(site) + "/layer");

	/// <summary>
	/// Coordinates are written in west, south, east, north order with six decimals in the invariant
	/// culture, so 13.4 becomes "13.400000" and no comma decimal separator can break the list.
	/// </summary>
	public static Uri PublicSitesUrl(Uri indoorUrl, double west, double south, double east, double north) =>
		new(Trim(indoorUrl) + "/public-sites?bbox=" + string.Join(",", new[] { west, south, east, north }.Select(v => v.ToString("F6", CultureInfo.InvariantCulture))));

	/// <summary>
	/// Boxes are [west, south, east, north] and the test is inclusive, so boxes that only touch
	/// still meet. A list shorter than four gives false.
	/// </summary>
	public static bool BoxesMeet(IReadOnlyList<double> a, IReadOnlyList<double> b) =>
		a.Count >= 4 && b.Count >= 4 && a[0] <= b[2] && a[2] >= b[0] && a[1] <= b[3] && a[3] >= b[1];

	/// <summary>
	/// The public sites to add and the shown ones to remove for a view.
	/// </summary>
	public static (IReadOnlyList<string>, IReadOnlyList<string>) PublicDiff(IEnumerable<string> shown, IEnumerable<(string, IReadOnlyList<double>)> answer, IReadOnlyList<double> view)
	{
		// Keeps the sites whose box meets the view, with duplicates removed in first-seen order. A
		// site whose box is shorter than four numbers is never wanted.
		var want = answer.Where(s => BoxesMeet(s.Item2, view)).Select(s => s.Item1).Distinct().ToList();
		var have = shown.Distinct().ToList();

		// With shown [a,b] and wanted [b,c], the result is add [c] and remove [a].
		return (want.Where(s => !have.Contains(s)).ToList(), have.Where(s => !want.Contains(s)).ToList());
	}

	/// <summary>
	/// Each non-null member of o wins; a null o copies b. b must not be null.
	/// </summary>
	internal static SMapIndoorLook Join(SMapIndoorLook b, SMapIndoorLook o) => new(o?.Fill ?? b.Fill, o?.Outline ?? b.Outline);
}

/// <summary>
/// The indoor layer option objects.
/// </summary>
internal static class SMapIndoorJson
{
	/// <summary>
	/// The layer option <c>indoor</c>.
	/// </summary>
	internal static void Write(JsonObject options, SMapIndoorRef r)
	{
		// A null reference leaves options without an indoor key.
		if (r is null)
		{
			return;
		}

		// An empty level string passes; only a null level is rejected.
		if (string.IsNullOrEmpty(r.Id) || r.Level is null)
		{
			throw new ArgumentException("sMap: the layer option Indoor needs an id and a level");
		}

		options["indoor"] = new JsonObject
		{
			["id"] = r.Id,
			["level"] = r.Level,
		};
	}

	/// <summary>
	/// A missing node, or a value that is not a number, such as a string, falls back to d.
	/// </summary>
	private static double Number(JsonNode v, double d) => v is JsonValue jv && jv.TryGetValue<double>(out var n) ? n : d;

	/// <summary>
	/// The <c>anchor</c> object of a level. Local when it has none.
	/// </summary>
	internal static SMapIndoorAnchor Anchor(JsonNode n) => n is not JsonObject a
		? SMapIndoorAnchor.Local
		: new(Number(a["lat"], 0), Number(a["lon"], 0), Number(a["rotation_deg"], 0), a["scale"] is null ? 1 : Number(a["scale"], 1));

	/// <summary>
	/// The level of id, ordinal, building, kind and anchor. The kind defaults to indoor.
	/// </summary>
	internal static SMapIndoorLevel Level(JsonObject o)
	{
		if (o is null)
		{
			throw new ArgumentException("sMap: an indoor level is an object");
		}

		// The node is turned into text, so a numeric id is accepted as well as a string.
		var id = o["id"]?.ToString();

		if (string.IsNullOrEmpty(id))
		{
			throw new ArgumentException("sMap: an indoor level needs an id");
		}

		// The ordinal must be a JSON number; a string such as "1" is rejected.
		if (o["ordinal"] is not JsonValue jord || !jord.TryGetValue<double>(out var ordinal))
		{
			throw new ArgumentException($"sMap: indoor level {id} needs an ordinal");
		}

		// A missing or non-string building gives null, and a missing or non-string kind gives
		// "indoor".
		var building = (o["building"] is JsonValue b && b.TryGetValue<string>(out var bb)) ? bb : null;
		var kind = (o["kind"] is JsonValue k && k.TryGetValue<string>(out var kk)) ? kk : "indoor";

		return new SMapIndoorLevel(id, ordinal, kind, building, Anchor(o["anchor"]));
	}

	/// <summary>
	/// A <see cref="SMapIndoorSource"/> as a JSON object. A <see cref="Uri"/> is sent as its AbsoluteUri.
	/// </summary>
	internal static JsonObject Source(SMapIndoorSource s)
	{
		// Only the first source present is sent, in the order GeoJson, Url, Site. DeepClone is
		// needed because a JsonNode can belong to only one parent.
		if (s.GeoJson is not null)
		{
			return new JsonObject { ["geojson"] = s.GeoJson.DeepClone() };
		}

		if (s.Url is not null)
		{
			var o = new JsonObject { ["url"] = s.Url.AbsoluteUri };

			if (s.Headers is not null)
			{
				var h = new JsonObject();

				// Setting by key means a repeated key keeps its last value.
				foreach (var (k, v) in s.Headers)
				{
					h[k] = v;
				}

				o["headers"] = h;
			}

			return o;
		}

		// An empty site counts as absent.
		if (!string.IsNullOrEmpty(s.Site))
		{
			return new JsonObject { ["site"] = s.Site };
		}

		throw new ArgumentException("sMap: an indoor source needs GeoJson, Url or Site");
	}

	/// <summary>
	/// The look given by the caller. A member missing is left out.
	/// </summary>
	private static JsonObject Look(SMapIndoorLook l)
	{
		// When both members are null the result is an empty object.
		var o = new JsonObject();

		if (l.Fill is not null)
		{
			o["fill"] = l.Fill;
		}

		if (l.Outline is not null)
		{
			o["outline"] = l.Outline;
		}

		return o;
	}

	/// <summary>
	/// The style of the indoor layer.
	/// </summary>
	internal static JsonObject Style(SMapIndoorStyle st)
	{
		// Sends only the caller's own style, not the defaults that StyleOf merges in.
		var o = new JsonObject();

		if (st.Level is not null)
		{
			o["level"] = Look(st.Level);
		}

		if (st.Obstacle is not null)
		{
			o["obstacle"] = Look(st.Obstacle);
		}

		if (st.Types is not null)
		{
			var t = new JsonObject();

			foreach (var (k, v) in st.Types)
			{
				t[k] = Look(v);
			}

			o["types"] = t;
		}

		return o;
	}

	/// <summary>
	/// The options of the layer.
	/// </summary>
	internal static JsonObject Options(SMapIndoorOptions o, string level)
	{
		var j = new JsonObject();
		// An explicit level argument takes precedence over the options' Level.
		var lvl = level ?? o.Level;

		if (lvl is not null)
		{
			j["level"] = lvl;
		}

		// Auto and None become booleans. TopLeft and BottomLeft give a position object, and any
		// other value gives "bottom-right".
		j["control"] = o.Control switch
		{
			SMapIndoorControl.Auto => true,
			SMapIndoorControl.None => false,
			_ => new JsonObject
			{
				["position"] = o.Control switch
				{
					SMapIndoorControl.TopLeft => "top-left",
					SMapIndoorControl.BottomLeft => "bottom-left",
					_ => "bottom-right",
				},
			},
		};

		if (o.Style is not null)
		{
			j["style"] = Style(o.Style);
		}

		if (o.MinZoom is { } mz)
		{
			j["minzoom"] = mz;
		}

		// Keep sends true and Hide sends false; every other value sends "auto".
		j["basemap"] = o.Basemap switch
		{
			SMapIndoorBasemap.Keep => JsonValue.Create(true),
			SMapIndoorBasemap.Hide => JsonValue.Create(false),
			_ => JsonValue.Create("auto"),
		};

		if (o.OnClick is not null)
		{
			// Only a flag is sent; the delegate itself stays out of the JSON.
			j["onClick"] = true;
		}

		return j;
	}

	/// <summary>
	/// The addIndoor command.
	/// </summary>
	internal static JsonObject Add(string id, SMapIndoorSource source, SMapIndoorOptions options, string level) => new()
	{
		["cmd"] = "addIndoor",
		["id"] = id,
		["source"] = Source(source),
		["options"] = Options(options, level),
	};
}
