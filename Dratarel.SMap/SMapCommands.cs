namespace Dratarel.SMap;

using System.Text.Json;
using System.Text.Json.Nodes;

// Bridge command builders. Each returns a JsonObject envelope: the page-side
// API accepts a parsed JSON object directly, so the payload crosses the
// host↔page boundary as structured data, never as an interpolated JavaScript literal.
internal static class SMapCommands
{
	internal static JsonObject Points(string id, JsonObject collection, SMapPointOptions o, Func<string, string> iconUrl, Func<string, bool>? isAppImage = null)
	{
		(JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> layerValues) = PointParts(o, iconUrl, isAppImage);
		// The layer values filled in by PointParts go into Data along with the collection, so the
		// order is fixed: PointParts must complete before Data is called.
		return Layer("addPoints", id, SMapPageJson.Data(collection, layerValues, o.IdProperty, SMapPageJson.Keys(o)), options);
	}

	internal static (JsonObject Options, Dictionary<string, Func<JsonObject, JsonNode?>> LayerValues) PointParts(SMapPointOptions o, Func<string, string> iconUrl, Func<string, bool>? isAppImage = null)
	{
		JsonObject options = new()
		{
			["color"] = o.Color, ["radius"] = o.Radius, ["strokeColor"] = o.StrokeColor,
			["strokeWidth"] = o.StrokeWidth, ["zIndex"] = o.ZIndex
		};
		if (o.Cluster is { } c)
		{
			options["cluster"] = new JsonObject { ["radius"] = c.Radius, ["maxZoom"] = c.MaxZoom };
		}
		if (o.Icon is not null)
		{
			options["icon"] = iconUrl(o.Icon);
			options["iconSize"] = o.IconSize;
		}
		if (o.Label is not null)
		{
			options["label"] = o.Label;
		}
		// Runs after the cluster block, so a ring is attached only when clustering is on; a ring
		// with no cluster options is dropped.
		if (o.Cluster?.Ring is { } ring && options["cluster"] is JsonObject clusterOptions)
		{
			JsonObject ringCommand = new()
			{
				["property"] = ring.Property,
				["limit"] = ring.Limit
			};
			if (ring.Color is not null)
			{
				ringCommand["color"] = ring.Color;
			}
			clusterOptions["ring"] = ringCommand;
		}
		if (o.Tooltip is { } tooltipValue)
		{
			SMapNativeCommands.Tooltip(tooltipValue, options);
		}
		if (o.Drag.Draggable is { } draggable)
		{
			options["draggable"] = SMapNativeCommands.Value(draggable, "draggable");
		}
		Range(options, o.MinZoom, o.MaxZoom);
		Slot(options, o.Slot);
		Dictionary<string, Func<JsonObject, JsonNode?>> layerValues = SMapNativeCommands.LayerValues(o.Tooltip, o.Drag);
		// Runs last so the page JSON builder sees every option set above and can add to both the options
		// and the layer values; with no isAppImage given, no icon counts as an app image.
		SMapPageJson.Points(o, options, layerValues, isAppImage ?? (_ => false));
		return (options, layerValues);
	}

	internal static JsonObject Lines(string id, JsonObject collection, SMapLineOptions o)
	{
		(JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> layerValues) = LineParts(o);
		return Layer("addLines", id, SMapPageJson.Data(collection, layerValues, o.IdProperty, SMapPageJson.Keys(o)), options);
	}

	internal static (JsonObject Options, Dictionary<string, Func<JsonObject, JsonNode?>> LayerValues) LineParts(SMapLineOptions o)
	{
		JsonObject options = new()
		{
			["color"] = o.Color, ["width"] = o.Width, ["opacity"] = o.Opacity, ["zIndex"] = o.ZIndex
		};
		if (o.Dash is not null)
		{
			// Each dash entry becomes its own JSON value in array order; an empty Dash still sends
			// an empty array.
			options["dash"] = new JsonArray([.. o.Dash.Select(d => (JsonNode?)JsonValue.Create(d))]);
		}
		if (o.Label is not null)
		{
			options["label"] = o.Label;
			options["labelSpacing"] = o.LabelSpacing;
			options["labelColor"] = o.LabelColor;
		}
		if (o.Tooltip is { } tooltipValue)
		{
			SMapNativeCommands.Tooltip(tooltipValue, options);
		}
		Range(options, o.MinZoom, o.MaxZoom);
		Slot(options, o.Slot);
		Dictionary<string, Func<JsonObject, JsonNode?>> layerValues = SMapNativeCommands.LayerValues(o.Tooltip);
		SMapPageJson.Lines(o, options, layerValues);
		return (options, layerValues);
	}

	internal static JsonObject Polygons(string id, JsonObject collection, SMapPolygonOptions o)
	{
		(JsonObject options, Dictionary<string, Func<JsonObject, JsonNode?>> layerValues) = PolygonParts(o);
		return Layer("addPolygons", id, SMapPageJson.Data(collection, layerValues, o.IdProperty, SMapPageJson.Keys(o)), options);
	}

	internal static (JsonObject Options, Dictionary<string, Func<JsonObject, JsonNode?>> LayerValues) PolygonParts(SMapPolygonOptions o)
	{
		JsonObject options = new()
		{
			["fill"] = o.Fill,
			["outlineWidth"] = o.OutlineWidth,
			["zIndex"] = o.ZIndex
		};
		if (o.Extrude is { } extrudeValue)
		{
			// Height and base each carry either a property name or a number; an unset number is
			// sent as 0.
			options["extrude"] = new JsonObject { ["height"] = Value(extrudeValue.Height), ["base"] = Value(extrudeValue.Base) };
			// Extruded polygons default to 0.8 opacity and get no outline; flat ones default to
			// 0.35 and an outline that falls back to the fill color.
			options["opacity"] = o.Opacity ?? 0.8;
		}
		else
		{
			options["opacity"] = o.Opacity ?? 0.35;
			options["outline"] = o.Outline ?? o.Fill;
		}
		if (o.Tooltip is { } tooltipValue)
		{
			SMapNativeCommands.Tooltip(tooltipValue, options);
		}
		Range(options, o.MinZoom, o.MaxZoom);
		Slot(options, o.Slot);
		Dictionary<string, Func<JsonObject, JsonNode?>> layerValues = SMapNativeCommands.LayerValues(o.Tooltip);
		SMapPageJson.Polygons(o, options, layerValues);
		return (options, layerValues);
	}

	internal static JsonObject Buildings(bool on, string? color, double? opacity)
	{
		// Only the color and opacity values that are given are sent, so the page keeps its
		// defaults for the rest; an empty options object is still sent.
		JsonObject options = [];
		if (color is not null)
		{
			options["color"] = color;
		}
		if (opacity is not null)
		{
			options["opacity"] = opacity.Value;
		}
		return new JsonObject { ["cmd"] = "setBuildings3D", ["on"] = on, ["options"] = options };
	}

	internal static JsonObject SetStyle(SMapStyle style) => new() { ["cmd"] = "setStyle", ["style"] = SMapStyles.Name(style) };

	/// <summary>
	/// Free-form style names are normalized here, so the enum overload and the string overload send
	/// the same names.
	/// </summary>
	internal static JsonObject SetStyle(string style) => new() { ["cmd"] = "setStyle", ["style"] = SMapStyleName.Normalize(style) };

	internal static JsonObject SetLanguage(string language) => new() { ["cmd"] = "setLanguage", ["language"] = language };

	/// <summary>
	/// The collection is cloned because a JsonNode can have only one parent; attaching the caller's
	/// object directly would fail if it is already attached elsewhere, and would tie the command to
	/// later edits.
	/// </summary>
	internal static JsonObject SetData(string id, JsonObject collection) =>
		new() { ["cmd"] = "setData", ["id"] = id, ["data"] = collection.DeepClone() };

	internal static JsonObject SetVisible(string id, bool visible) =>
		new() { ["cmd"] = "setVisible", ["id"] = id, ["visible"] = visible };

	internal static JsonObject RemoveLayer(string id) => new() { ["cmd"] = "removeLayer", ["id"] = id };

	internal static JsonObject FitLayer(string id, double padding, double maxZoom, bool animated) =>
		new() { ["cmd"] = "fitLayer", ["id"] = id, ["padding"] = padding, ["maxZoom"] = maxZoom, ["animated"] = animated };

	internal static JsonObject FlyTo(SMapLatLng center, double? zoom)
	{
		JsonObject command = new() { ["cmd"] = "flyTo", ["lat"] = center.Lat, ["lng"] = center.Lng };
		// With no zoom given, the key is left out and the page keeps its current zoom.
		if (zoom is not null)
		{
			command["zoom"] = zoom.Value;
		}
		return command;
	}

	internal static JsonObject Simple(string cmd) => new() { ["cmd"] = cmd };

	// Wraps a command envelope in the synchronous bridge call. The literal
	// containing the serialized JSON string is embedded verbatim; no payload
	// value is interpolated into JavaScript source.
	internal static string Script(JsonObject command) => $"smapBridge.run(JSON.parse({Literal(command)}));";

	// Serializes a JSON node as a complete JSON string literal, for interpolation
	// into page-side JavaScript source. A GeoJSON value the node cannot
	// hold surfaces as the package exception, never a raw serializer exception.
	internal static string Literal(JsonNode node)
	{
		string json;
		try
		{
			// Serializing here surfaces any non-JSON property value before the script is built, so
			// a bad collection fails at the host with SMapException instead of on the page.
			json = node.ToJsonString();
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
		{
			throw new SMapException(
				SMapErrorKind.InvalidArgument,
				"invalid GeoJSON (properties are not JSON values)",
				inner: exception);
		}
		// The page parses this literal back into the JSON text, so the payload reaches the page as
		// a string literal rather than as script source; e.g. {"a":1} becomes "{\"a\":1}".
		return JsonSerializer.Serialize(json);
	}

	// A layer command: envelope data is the GeoJSON FeatureCollection,
	// options carry the layer's settings.
	private static JsonObject Layer(string cmd, string id, JsonObject collection, JsonObject options) =>
		new() { ["cmd"] = cmd, ["id"] = id, ["data"] = collection.DeepClone(), ["options"] = options };

	// A number-or-string-property value: the property name when set, the
	// number otherwise.
	private static JsonNode? Value(SMapValue v) =>
		v.Property is not null ? JsonValue.Create(v.Property) : JsonValue.Create(v.Number.GetValueOrDefault());

	private static void Slot(JsonObject options, SMapSlot? slot)
	{
		// With no slot given, the key is left out and the page chooses where the layer goes.
		if (slot is { } value)
		{
			options["slot"] = SMapSlots.Name(value);
		}
	}

	// Zoom visibility range.
	private static void Range(JsonObject options, double? minZoom, double? maxZoom)
	{
		// Each bound is written only when set, under lower-case keys; with neither set, the layer
		// shows at every zoom.
		if (minZoom is not null)
		{
			options["minzoom"] = minZoom.Value;
		}
		if (maxZoom is not null)
		{
			options["maxzoom"] = maxZoom.Value;
		}
	}
}
