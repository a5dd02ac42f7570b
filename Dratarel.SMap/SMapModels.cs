using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap
{
    /// <summary>
    /// A single point of interest on the map.
    /// </summary>
    public sealed record SMapPoint(double Lat, double Lng)
    {
        /// <summary>
        /// An identifier written onto the point's feature.
        /// </summary>
        public string? Id { get; init; }

        /// <summary>
        /// Free-form data carried in the feature's properties.
        /// </summary>
        public IReadOnlyDictionary<string, object?>? Properties { get; init; }
    }

    /// <summary>
    /// A route or a track, as an ordered list of coordinates.
    /// </summary>
    public sealed record SMapLine(IReadOnlyList<SMapLatLng> Coordinates)
    {
        /// <summary>
        /// Free-form data carried in the feature's properties.
        /// </summary>
        public IReadOnlyDictionary<string, object?>? Properties { get; init; }
    }

    /// <summary>
    /// A filled shape; coordinates need not repeat the first point at the end.
    /// </summary>
    public sealed record SMapPolygon(IReadOnlyList<SMapLatLng> Outer)
    {
        /// <summary>
        /// Holes inside the outer ring.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<SMapLatLng>>? Holes { get; init; }

        /// <summary>
        /// Free-form data carried in the feature's properties.
        /// </summary>
        public IReadOnlyDictionary<string, object?>? Properties { get; init; }
    }

    /// <summary>
    /// A data set: GeoJSON text or a node, or a prebuilt set of geometries.
    /// </summary>
    public abstract class SMapData
    {
        /// <summary>
        /// The private constructor keeps subclasses inside this type, so the switch in
        /// FeatureCollection covers every case that can occur.
        /// </summary>
        private SMapData()
        {
        }

        internal sealed class Text : SMapData
        {
            internal readonly string Json;

            internal Text(string json) => Json = json;
        }

        internal sealed class Node : SMapData
        {
            internal readonly JsonNode Json;

            internal Node(JsonNode json) => Json = json;
        }

        internal sealed class Built : SMapData
        {
            internal readonly Func<JsonObject> Make;

            internal Built(Func<JsonObject> make) => Make = make;
        }

        /// <summary>
        /// A data set from GeoJSON text; validated when converted.
        /// </summary>
        public static SMapData FromGeoJson(string json) => new Text(json);

        /// <summary>
        /// A data set from a GeoJSON node; validated when converted; the node is not modified.
        /// </summary>
        public static SMapData FromGeoJson(JsonNode json) => new Node(json);

        /// <summary>
        /// A set of points as its own data set.
        /// </summary>
        public static SMapData FromPoints(IEnumerable<SMapPoint> points) =>
            new Built(() => SMapGeoJson.Points(points));

        /// <summary>
        /// A set of lines as its own data set.
        /// </summary>
        public static SMapData FromLines(IEnumerable<SMapLine> lines) =>
            new Built(() => SMapGeoJson.Lines(lines));

        /// <summary>
        /// A set of polygons as its own data set.
        /// </summary>
        public static SMapData FromPolygons(IEnumerable<SMapPolygon> polygons) =>
            new Built(() => SMapGeoJson.Polygons(polygons));

        /// <summary>
        /// This data set as a GeoJSON feature collection; validated.
        /// </summary>
        public JsonObject ToFeatureCollection() => SMapGeoJson.FeatureCollection(this);
    }

    static class SMapGeoJson
    {
        static readonly HashSet<string> Geometries = new HashSet<string>(StringComparer.Ordinal)
        {
            "Point",
            "MultiPoint",
            "LineString",
            "MultiLineString",
            "Polygon",
            "MultiPolygon",
            "GeometryCollection",
        };

        /// <summary>
        /// Text input is parsed fresh on every call, and node input is deep-cloned first, so the
        /// caller's node is never changed. Built input runs its factory on each call, so a lazy or
        /// changing sequence gives a new result each time.
        /// </summary>
        internal static JsonObject FeatureCollection(SMapData data) => data switch
        {
            SMapData.Text text => Parse(text.Json),
            SMapData.Node node => node.Json is JsonObject value
                ? Wrap((JsonObject)value.DeepClone())
                : throw SMapException.InvalidGeoJson("not an object"),
            SMapData.Built built => built.Make(),
            _ => throw SMapException.InvalidGeoJson("unknown data"),
        };

        static JsonObject Parse(string json)
        {
            JsonNode? guest;
            try
            {
                guest = JsonNode.Parse(json);
            }
            catch (System.Text.Json.JsonException caught)
            {
                throw SMapException.InvalidGeoJson("not JSON", caught);
            }
            return guest is JsonObject value ? Wrap(value) : throw SMapException.InvalidGeoJson("not an object");
        }

        internal static JsonObject Wrap(JsonObject o)
        {
            string? type = o["type"] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
            switch (type)
            {
                case "FeatureCollection":
                    if (!(o["features"] is JsonArray))
                    {
                        throw SMapException.InvalidGeoJson("features missing");
                    }
                    // An existing collection is returned as is. Its features are not checked
                    // beyond "features" being an array.
                    return o;

                case "Feature":
                    // A lone Feature is used without copying. For parsed text that object is new;
                    // for node input it is already a clone.
                    return Collection(new[] { o });

                default:
                    // A missing or non-string "type" leaves type null. HashSet.Contains(null)
                    // returns false, so this throws "unknown type" and does not throw a null
                    // exception.
                    return Geometries.Contains(type!) ? Collection(new[] { Feature(o, null) }) :
                        throw SMapException.InvalidGeoJson("unknown type");
            }
        }

        internal static JsonObject Points(IEnumerable<SMapPoint> points) =>
            Collection(points.Select(p =>
            {
                // Coordinates are checked as each point is enumerated, so a bad point throws
                // partway through building the collection.
                Finite(p.Lat, p.Lng);
                var feature = Feature(new JsonObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = Pair(p.Lat, p.Lng),
                }, p.Properties);
                if (p.Id != null)
                {
                    feature["id"] = p.Id;
                }
                return feature;
            }));

        internal static JsonObject Lines(IEnumerable<SMapLine> lines) =>
            Collection(from l in lines
                       select Feature(new JsonObject
                       {
                           ["type"] = "LineString",
                           ["coordinates"] = Ring(l.Coordinates, close: false),
                       }, l.Properties));

        internal static JsonObject Polygons(IEnumerable<SMapPolygon> polygons) =>
            Collection(polygons.Select(p =>
            {
                var rings = new JsonArray { Ring(p.Outer, close: true) };
                foreach (var hole in p.Holes ?? Array.Empty<IReadOnlyList<SMapLatLng>>())
                {
                    rings.Add(Ring(hole, close: true));
                }
                return Feature(new JsonObject
                {
                    ["type"] = "Polygon",
                    ["coordinates"] = rings,
                }, p.Properties);
            }));

        internal static JsonObject Collection(IEnumerable<JsonObject> features)
        {
            var list = new JsonArray();
            foreach (var f in features)
            {
                list.Add(f);
            }
            return new JsonObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = list,
            };
        }

        /// <summary>
        /// Properties is always written, as an empty object when null, so every feature has a
        /// "properties" member.
        /// </summary>
        internal static JsonObject Feature(JsonObject geometry, IReadOnlyDictionary<string, object?>? properties) =>
            new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = geometry,
                ["properties"] = Properties(properties),
            };

        internal static JsonObject Properties(IReadOnlyDictionary<string, object?>? properties)
        {
            var node = new JsonObject();
            if (properties == null)
            {
                return node;
            }
            foreach (var (key, value) in properties)
            {
                // The indexer overwrites, so a key that appears twice keeps its last value. A null
                // value becomes a JSON null property.
                node[key] = ToNode(value);
            }
            return node;
        }

        internal static JsonNode? ToNode(object? value)
        {
            switch (value)
            {
                case null:
                    return null;
                // A caller's JsonNode is cloned, because a node can have only one parent.
                // Attaching it directly would fail if it already sits in another tree, and would
                // tie the output to the caller's object.
                case JsonNode own:
                    return own.DeepClone();
                // JSON has no NaN or Infinity, and the serializer would refuse them anyway, so
                // they are rejected early with the same error as other properties that are not
                // JSON values.
                case double number when double.IsNaN(number) || double.IsInfinity(number):
                    throw SMapException.InvalidGeoJson("properties are not JSON values");
                case float number when float.IsNaN(number) || float.IsInfinity(number):
                    throw SMapException.InvalidGeoJson("properties are not JSON values");
            }
            try
            {
                // The runtime type is passed so that values boxed as object serialize with their
                // real shape and not as an empty object.
                return JsonSerializer.SerializeToNode(value, value.GetType());
            }
            // NotSupportedException for types the serializer does not know,
            // ArgumentException / JsonException / InvalidOperationException
            // for types it gives up on.
            catch (Exception caught) when (caught is NotSupportedException or ArgumentException or
                System.Text.Json.JsonException or InvalidOperationException)
            {
                throw SMapException.InvalidGeoJson("properties are not JSON values", caught);
            }
        }

        /// <summary>
        /// GeoJSON orders a position as longitude then latitude, so (Lat 52.5, Lng 13.4) is written
        /// as [13.4, 52.5].
        /// </summary>
        static JsonArray Pair(double lat, double lng) => new JsonArray { lng, lat };

        static JsonArray Ring(IReadOnlyList<SMapLatLng> coordinates, bool close)
        {
            var ring = new JsonArray();
            foreach (var c in coordinates)
            {
                Finite(c.Lat, c.Lng);
                ring.Add(Pair(c.Lat, c.Lng));
            }
            // Rings are closed by repeating the first point only when it differs from the last.
            // For example, A,B,C becomes A,B,C,A, while A,B,C,A stays as it is. An empty ring
            // stays empty and is not rejected here.
            if (close && coordinates.Count > 0 && !(coordinates[0] == coordinates[coordinates.Count - 1]))
            {
                ring.Add(Pair(coordinates[0].Lat, coordinates[0].Lng));
            }
            return ring;
        }

        static void Finite(double lat, double lng)
        {
            if (!double.IsFinite(lat) || !double.IsFinite(lng))
            {
                throw SMapException.InvalidGeoJson("coordinates are not numbers");
            }
        }
    }
}
