/*
 * Turns the editor's shown plan into map features. LngLat reads a location from either an array or
 * a keyed object, and DecodePolyline expands encoded leg geometry; both feed Features, which
 * builds start, leg, stop and unassigned features for each shown route. Legs follow the result's
 * per-stop leg geometry only when the result's job order matches the shown route; otherwise
 * straight segments join the known points. Every feature passes through Tag, and Point and
 * LineString build the geometries from [lng, lat] pairs.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// The location in the forms the API returns (a <c>[lng, lat]</c> array or an
/// object), and the decoding of encoded leg geometry.
/// </summary>
public static class SMapPlanGeometry
{
	/// <summary>The location as a <c>[lng, lat]</c> pair, or null when it can
	/// not be read.</summary>
	public static double[]? LngLat(JsonNode? v)
	{
		// An array needs at least two numeric entries; any further entries are ignored.
		if (v is JsonArray arr)
			return arr.Count >= 2 && PlanJson.Number(arr[0]) is double lng && PlanJson.Number(arr[1]) is double lat
				? new[] { lng, lat }
				: null;
		if (v is not JsonObject o) return null;
		// The first of these keys holding a number wins, so lng is preferred over lon and
		// longitude; if either part is missing the result is null.
		double? lngV = PlanJson.Number(o["lng"]) ?? PlanJson.Number(o["lon"]) ?? PlanJson.Number(o["longitude"]);
		double? latV = PlanJson.Number(o["lat"]) ?? PlanJson.Number(o["latitude"]);
		return lngV != null && latV != null ? new[] { lngV.Value, latV.Value } : null;
	}

	/// <summary>
	/// Decodes an encoded polyline to <c>[lng, lat]</c> pairs, with the given
	/// number of decimal digits.
	/// </summary>
	public static List<double[]> DecodePolyline(string text, int precision = 5)
	{
		double factor = Math.Pow(10, precision);
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
		var result = new List<double[]>();
		int index = 0;
		int lat = 0, lng = 0;
		// Each pass reads two deltas, latitude then longitude, adds them to running totals and
		// emits the point swapped to [lng, lat]. For example "A@" gives deltas +1 and -1, so the
		// point [-0.00001, 0.00001] at precision 5.
		while (index < bytes.Length)
		{
			int[] step = new int[2];
			for (int j = 0; j < 2; j++)
			{
				int shift = 0, res = 0;
				int b;
				do
				{
					// Each character minus 63 is a 5-bit chunk with 0x20 as the continue flag;
					// past the end of the input the chunk reads as 0, which ends the loop, so
					// truncated text yields a last point with zero or partial deltas instead of
					// throwing.
					b = index < bytes.Length ? bytes[index] - 63 : 0;
					index++;
					res |= (b & 0x1F) << shift;
					shift += 5;
				} while (b >= 0x20 && index <= bytes.Length);
				// The low bit carries the sign: odd values are negated by complementing the
				// shifted value.
				step[j] = (res & 1) != 0 ? ~(res >> 1) : res >> 1;
			}
			lat += step[0];
			lng += step[1];
			result.Add(new[] { lng / factor, lat / factor });
		}
		return result;
	}
}

/// <summary>
/// The shown state turned into map layers: vehicle routes over the driving leg
/// geometries, stops numbered per vehicle, and jobs the plan scheduled nowhere.
/// Each feature is an object of the <c>{ type, properties, geometry }</c> shape.
/// </summary>
public static class SMapPlanDrawing
{
	/// <summary>
	/// The features of the shown state; an empty result when none is shown or
	/// loaded.
	/// </summary>
	/// <param name="layerId">Stored in every feature's properties under
	/// <c>smap_plan</c>.</param>
	/// <param name="colors">Route palette; a vehicle without an own color uses
	/// <see cref="SMapPlanEditor.ColorOf"/> over this.</param>
	public static SMapPlanFeatures Features(this SMapPlanEditor editor,
		string layerId = "plan", IReadOnlyList<string>? colors = null)
	{
		ArgumentNullException.ThrowIfNull(editor);
		var output = new SMapPlanFeatures();
		// With no shown state the layers stay empty.
		if (editor.Shown is not (var shownRoutes, var shownJobs, var shownResult)) return output;
		var jobs = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
		// A later job or vehicle with the same id replaces an earlier one.
		foreach (JsonObject j in shownJobs)
			if (PlanJson.IdText(j["id"]) is string jobId) jobs[jobId] = j;
		var vehicles = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
		foreach (JsonObject v in editor.VehicleObjects)
			if (PlanJson.IdText(v["id"]) is string veId) vehicles[veId] = v;

		// Tag writes the layer id into the passed properties object itself before wrapping it with
		// its geometry.
		JsonObject Tag(JsonObject geometry, JsonObject props)
		{
			props["smap_plan"] = layerId;
			return new JsonObject
			{
				["type"] = "Feature",
				["properties"] = props,
				["geometry"] = geometry,
			};
		}
		double[]? locationOf(string s) => jobs.TryGetValue(s, out JsonObject? j) ? SMapPlanGeometry.LngLat(j["location"]) : null;

		foreach (SMapPlanRoute route in shownRoutes)
		{
			// An unknown vehicle becomes an empty object, so its start and end read as null and no
			// start marker is added.
			var vehicle = vehicles.TryGetValue(route.VehicleId, out var ve) ? ve : new JsonObject();
			var color = editor.ColorOf(route.VehicleId, colors);
			double[]? start = SMapPlanGeometry.LngLat(vehicle["start"]);
			double[]? end = SMapPlanGeometry.LngLat(vehicle["end"]) ??
				(PlanJson.Truthy(vehicle["return_to_start"]) ? start : null);

			if (start is not null)
				output.Starts.Add(Tag(Point(start), new JsonObject
				{
					["kind"] = "start", ["vehicle_id"] = route.VehicleId, ["position"] = 1,
					["color"] = color, ["marker-color"] = color,
				}));

			var route_ = shownResult?.Route(route.VehicleId);
			var actions = PlanJson.Items(route_?["stops"]).OfType<JsonObject>().ToList();
			// Leg geometry from the result is used only when its job stops, in order, are exactly
			// the shown stops; when they differ, straight segments are drawn instead.
			bool useLegs = route_ is not null && actions.Where(s => PlanJson.Str(s["type"]) == "job")
				.Select(s => PlanJson.IdText(s["id"])).OfType<string>().SequenceEqual(route.Stops);

			var stopCoords = route.Stops.Select(locationOf).ToList();
			double[]? prev = start;

			if (useLegs)
			{
				int number = 0;
				foreach (JsonObject s in actions)
				{
					string type = PlanJson.Str(s["type"]);
					if (type == "start") continue;
					int position;
					double[]? cur;
					if (type == "job") { number++; position = number; cur = stopCoords[number - 1]; }
					else { position = route.Stops.Count + 1; cur = end; }
					List<double[]>? coords = null;
					string encoded = PlanJson.Str(s["leg_geometry"]);
					if (encoded is { Length: > 0 }) coords = SMapPlanGeometry.DecodePolyline(encoded);
					else if (prev is not null && cur is not null) coords = new List<double[]> { prev, cur };
					if (coords?.Count > 1) AddLeg(coords, position);
					// prev moves only to located points, so a stop without a location is bridged
					// from the last located point.
					if (cur is not null) prev = cur;
				}
			}
			else
			{
				var points = stopCoords.ToList();
				if (end is not null) points.Add(end);
				// With a known start, stops [A, unlocated, C] and end E give start→A at position
				// 1, A→C at 3 and C→E at 4; position 2 gets no leg.
				for (int i = 0; i < points.Count; i++)
				{
					double[]? point = points[i];
					if (prev is not null && point is not null)
						AddLeg(new List<double[]> { prev, point }, i + 1);
					if (point is not null) prev = point;
				}
			}

			void AddLeg(List<double[]> coords, int position) => output.Legs.Add(Tag(LineString(coords), new JsonObject
			{
				["kind"] = "leg", ["vehicle_id"] = route.VehicleId, ["position"] = position,
				["color"] = color, ["stroke"] = color,
			}));

			var summaries = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
			if (useLegs)
				foreach (JsonObject s in actions.Where(s => PlanJson.Str(s["type"]) == "job"))
					if (PlanJson.IdText(s["id"]) is string id) summaries[id] = s;
			for (int k = 0; k < route.Stops.Count; k++)
			{
				string id = route.Stops[k];
				double[]? coordinates = stopCoords[k];
				// Unlocated stops are skipped but the rest keep their k + 1 label, so numbers
				// still match plan positions.
				if (coordinates is null) continue;
				JsonObject? summary = useLegs && summaries.TryGetValue(id, out JsonObject? s) ? s : null;
				// A stop is flagged when its summary lists violations or reachable is explicitly
				// false; without leg data no stop is flagged.
				bool violated = PlanJson.Items(summary?["violations"]).Count > 0 || PlanJson.IsFalse(summary?["reachable"]);
				bool locked = editor.IsLocked(id);
				// The violation color takes priority over the lock color.
				var border = violated ? "#b91c1c" : locked ? "#111827" : color;
				output.Stops.Add(Tag(Point(coordinates), new JsonObject
				{
					["kind"] = "stop", ["id"] = id, ["vehicle_id"] = route.VehicleId,
					["position"] = k + 1, ["label"] = (k + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
					["color"] = color, ["border"] = border, ["locked"] = locked, ["violated"] = violated,
					["marker-color"] = color,
				}));
			}
		}

		foreach (string jobId in SMapPlanEditing.Unassigned(shownJobs, shownRoutes))
		{
			// Unassigned jobs without a known entry or location are left off the map.
			if (!jobs.TryGetValue(jobId, out JsonObject? job)) continue;
			double[]? coordinates = SMapPlanGeometry.LngLat(job["location"]);
			if (coordinates is null) continue;
			output.Unassigned.Add(Tag(Point(coordinates), new JsonObject
			{
				["kind"] = "unassigned", ["id"] = jobId, ["color"] = "#6b7280",
				["marker-color"] = "#6b7280",
			}));
		}
		return output;
	}

	internal static JsonArray Coordinates(double[] c)
	{
		var a = new JsonArray();
		// Only the first two entries are written.
		a.Add(c[0]);
		a.Add(c[1]);
		return a;
	}

	internal static JsonObject Point(double[] c) => new JsonObject { ["type"] = "Point", ["coordinates"] = Coordinates(c) };

	internal static JsonObject LineString(IEnumerable<double[]> c)
	{
		var arr = new JsonArray();
		foreach (double[] p in c)
			arr.Add(Coordinates(p));
		return new JsonObject { ["type"] = "LineString", ["coordinates"] = arr };
	}
}
