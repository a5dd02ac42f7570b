/*
 * Builds the JSON command objects the page reads for tile layers, raster sources and icon sets,
 * and decodes the page's tileEvent messages and the layer form of its token requests. Add
 * validates the options, resolves the source layer and drawing kind through SMapTileSources, and
 * takes its style from Style, which builds on SMapCommands' point, line and polygon parts. The
 * other builders wrap cmd and id around at most a few option values. Nodes taken from the options
 * or from incoming messages are deep-cloned before they are attached elsewhere, since a JsonNode
 * can have only one parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// The tile layers writes and events as the page sees them. The C# half of Chart's tileLayerCommand, refreshTileLayerCommand,
/// rasterSourceCommand, setTileLayerFilter, iconsCommand, fetchSpriteImages, the `token'
/// answer and tileEvent's decoding - the transports differ (WebView2 string, WASM
/// interop, sMap*.js fetch), the envelopes are this one file's job.
/// </summary>
internal static class SMapTileLayersJson
{
	/// <summary>
	/// The addTileLayer command. Tiles is read as written - an https or http address, the API
	/// asked for a bearer as the key's client, or a generator-prefix address, read through
	/// Dratarel.Vector.Tiles.SMap:
	/// Chart's layers.tsx sameHttpsTiles decides the same thing on the page's scheme only.
	/// An address of this app's own carries the tokens its ports will honour: the map's
	/// token when GetToken is set, the layer's own static token otherwise. Kind is taken
	/// from the options' shape, the icon pipeline through iconUrl, offlineTiles swaps the
	/// address for an app-served one of the same shape.
	/// </summary>
	internal static JsonObject Add(string id, SMapTileLayerOptions o, Func<string, string> iconUrl,
		Func<string, bool> isAppImage, string offlineTiles, bool clicks, bool hovers)
	{
		// An empty id or blank Tiles throws ArgumentException before anything is built.
		if (string.IsNullOrEmpty(id)) throw new ArgumentException("sMap: a tile layer needs an id", nameof(id));
		ArgumentNullException.ThrowIfNull(o);
		if (string.IsNullOrWhiteSpace(o.Tiles)) throw new ArgumentException("sMap: a tile layer needs tiles", nameof(o));
		// The tiles' own source-layer - in syntax 4. a generator-prefix address maps
		// as its xml - folder/*.xml - file does; a single file's address names no file
		// pattern, so that one needs the option (Chart's tileLayerCommand).
		var tiles = IsUrl(o.Tiles) ? null : SMapTileSources.Tiles(new[] { o.Tiles });
		var canned = tiles?.Layers is { Count: > 0 } cl ? cl[0] : null;
		// An explicit SourceLayer wins. Without one, an http or https address has nothing to
		// derive the name from, so it throws here.
		var source = o.SourceLayer ?? (canned is not null ? SMapTileSources.SourceLayer(canned) : null) ?? throw new ArgumentException("sMap: a tile layer of this address needs SourceLayer", nameof(o));
		// The drawing kind, read from the canned addresses' syntax: the patterns do not say
		// what each file's features are, and
		// polygons ride the tile test's own set, the file holding their backing stroke line.
		var kind = SMapTileSources.DrawKind(o.Kind ?? Kind(o), canned);

		var layer = new JsonObject
		{
			["cmd"] = "addTileLayer",
			["id"] = id,
			["tiles"] = offlineTiles ?? o.Tiles,
			["kind"] = kind,
			["style"] = Style(o, kind, iconUrl, isAppImage),
			["sourceLayer"] = source,
		};
		if (o.PromoteId is not null) layer["promoteId"] = o.PromoteId;
		// Offline tiles get no token key at all. Otherwise GetToken takes priority and sends true
		// instead of a string, and an empty static Token sends nothing.
		if (offlineTiles is null)
		{
			if (o.GetToken is not null) layer["token"] = true;
			else if (!string.IsNullOrEmpty(o.Token)) layer["token"] = o.Token;
		}
		// Each flag is written only when set, either for every layer by the caller or by the
		// layer's own handler; otherwise the key is absent rather than false.
		if (clicks || o.OnClick is not null) layer["onClick"] = true;
		if (hovers || o.OnHover is not null) layer["onHover"] = true;
		return layer;
	}

	private static bool IsUrl(string s) => s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
		|| s.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

	/// <summary>The kind the options' own drawing mode says, else null.</summary>
	private static string? Kind(SMapTileLayerOptions o) => o switch
	{
		{ Points: not null } => "points",
		{ Lines: not null } => "lines",
		{ Polygons: not null } => "polygons",
		_ => null,
	};

	/// <summary>
	/// The style the page will read from the tiles - a literal, the options' native shape,
	/// or empty when no look is given. Functions per feature are refused.
	/// </summary>
	private static JsonObject Style(SMapTileLayerOptions o, string kind, Func<string, string> iconUrl, Func<string, bool> isAppImage)
	{
		// Counts how many looks were given. For example, Points together with Style gives 2 and
		// throws, while none gives 0 and yields an empty style.
		var said = new[] { o.Points, (object?)o.Lines, o.Polygons }.Count(x => x is not null)
			+ (o.Style is not null ? 1 : 0);
		if (said > 1) throw new ArgumentException("sMap: a tile layer takes one of Style, Points, Lines or Polygons");
		// A literal: the page hands its shape to addLayer at its first fold, once the
		// drawing kind grows from the tiles.
		if (o.Style is not null) return (JsonObject)o.Style.DeepClone();
		// Options is the static style object. LayerValues holds the per-feature functions keyed by
		// property name, and here any entry in it is refused.
		var native = o.Points is not null ? SMapCommands.PointParts(o.Points, iconUrl, isAppImage)
			: o.Lines is not null ? SMapCommands.LineParts(o.Lines)
			: o.Polygons is not null ? SMapCommands.PolygonParts(o.Polygons)
			: null as (JsonObject Options, Dictionary<string, Func<JsonObject, JsonNode?>> LayerValues)?;
		if (native is not { } parts) return ([]);
		// The refused names are sorted ordinally so the message lists them in a stable order.
		if (parts.LayerValues.Count > 0) throw new ArgumentException("sMap: a tile layer's look is read from the tiles: give values or properties, not functions per feature ("
			+ string.Join(", ", parts.LayerValues.Keys.OrderBy(k => k, StringComparer.Ordinal)) + ")");
		// The tiles are the drawing kind the read replaces: a mismatch could not draw, and
		// the syntax check would catch it in WebView2 only.
		var drawn = o.Points is not null ? "points" : o.Lines is not null ? "lines" : "polygons";
		// For example, Kind set to lines with Points given throws with the message "the layer
		// draws lines, not points".
		if (drawn != kind) throw new ArgumentException($"sMap: the layer draws {kind}, not {drawn}");
		return parts.Options;
	}

	/// <summary>The removeTileLayer command.</summary>
	internal static JsonObject Remove(string id) => new() { ["cmd"] = "removeTileLayer", ["id"] = id };

	/// <summary>
	/// The setTileLayerFilter command: a card's server-side query (syntax 4's $filter). An
	/// empty object clears; the page sets it read-to-read, before the reads that move the
	/// viewport, so their own refresh queries with it.
	/// </summary>
	internal static JsonObject SetFilter(string id, JsonNode filter) =>
		new() { ["cmd"] = "setTileLayerFilter", ["id"] = id, ["filter"] = filter?.DeepClone() };

	/// <summary>The refreshTileLayer command: one more read of the layer's own address.</summary>
	internal static JsonObject Refresh(string id) => new() { ["cmd"] = "refreshTileLayer", ["id"] = id };

	/// <summary>
	/// The addRasterSource command: Source is validated, opacity and the zooms carried over
	/// as the native options read - Source required, opacity and the zooms optional.
	/// </summary>
	internal static JsonObject AddRasterSource(string id, SMapRasterSourceOptions o)
	{
		if (string.IsNullOrEmpty(id)) throw new ArgumentException("sMap: a raster source layer needs an id", nameof(id));
		ArgumentNullException.ThrowIfNull(o);
		// Source is validated before any JSON is built, so an invalid source throws instead of
		// producing a command.
		SMapTileSources.RasterSource(o.Source);
		var options = new JsonObject { ["source"] = o.Source };
		// Each optional value becomes a key only when it has a value; otherwise the key is absent
		// rather than null.
		if (o.Opacity is { } opacity) options["opacity"] = opacity;
		if (o.MinZoom is { } minzoom) options["minzoom"] = minzoom;
		if (o.MaxZoom is { } maxzoom) options["maxzoom"] = maxzoom;
		return new JsonObject { ["cmd"] = "addRasterSource", ["id"] = id, ["options"] = options };
	}

	/// <summary>
	/// The addIcons command: the named set, validated, or none; the names read come back
	/// as the command's answer.
	/// </summary>
	internal static JsonObject AddIcons(string set)
	{
		// The set is validated even when null; a null set yields an addIcons command with no set
		// key.
		SMapTileSources.IconSet(set);
		var o = new JsonObject { ["cmd"] = "addIcons" };
		if (set is not null) o["set"] = set;
		return o;
	}

	/// <summary>The image names out of the reply's answer - the set as merged.</summary>
	internal static IReadOnlyList<string> IconNames(JsonNode? answer) =>
		answer is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().ToList()
		: Array.Empty<string>();

	/// <summary>
	/// A tileEvent message as the page sent it: onClick and
	/// onHover one shape, featureId present but nullable, properties possibly null on
	/// leaving the last feature - then the left flag and an empty properties record.
	/// </summary>
	internal static SMapTileFeature? Event(JsonObject m, out bool left)
	{
		left = false;
		// A message whose id is missing or not a string is dropped: null is returned and left
		// stays false.
		if (m["id"] is not JsonValue { } iv || !iv.TryGetValue<string>(out var layer)) return null;
		// Missing or non-object properties mean the pointer has left the last feature. The result
		// then has empty properties, a null featureId and no coordinates.
		if (m["properties"] is not JsonObject p)
		{
			left = true;
			return new(layer, null, [], null, null);
		}
		// Only a string or numeric featureId is kept, cloned off the message. A boolean, object or
		// null featureId becomes null.
		JsonNode? featureId = m["featureId"] is JsonValue { } id
			&& id.GetValueKind() is JsonValueKind.String or JsonValueKind.Number ? (JsonNode)id.DeepClone() : null;
		// lngLat is read as [longitude, latitude] by position. A short or non-numeric array leaves
		// that coordinate null.
		return new(layer, featureId, (JsonObject)p.DeepClone(), NumberAt(m["lngLat"], 0), NumberAt(m["lngLat"], 1));
	}

	/// <summary>
	/// The address a request asks the API to vouch for when it is a layer's own, else null.
	/// </summary>
	internal static string? TokenLayer(JsonObject request)
	{
		// For example, kind "layer:roads" yields "roads". A kind of "layer:" alone, "Layer:roads",
		// a non-string kind or no kind all yield null.
		if (request["kind"] is not JsonValue { } k || !k.TryGetValue<string>(out var s)
			|| !s.StartsWith("layer:", StringComparison.Ordinal) || s.Length <= "layer:".Length) return null;
		return s["layer:".Length..];
	}

	/// <summary>
	/// Returns element i as a double only when n is an array that long and the element is a JSON
	/// number; any other case gives null.
	/// </summary>
	internal static double? NumberAt(JsonNode? n, int i) =>
		n is JsonArray a && a.Count > i && a[i] is JsonValue v && v.GetValueKind() is JsonValueKind.Number ? v.GetValue<double>() : null;
}
