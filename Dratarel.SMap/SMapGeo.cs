/*
 * Geometry helpers for GeoJSON held as System.Text.Json nodes, with every position an array of
 * [longitude, latitude]. Public methods first reduce their input to plain lists, through
 * LineCoords, Bounds or PartsOf, which walk FeatureCollections, Features and GeometryCollections
 * down to points, lines and polygon rings. Point-to-point distances and polygon areas use
 * spherical formulas. Union, Buffer, centroids and simplification instead project positions into a
 * Flat frame centred on the bounding box, work there in metres, then map results back. Union and
 * Buffer share one overlay pipeline: build Shapes, split edges at crossings (SplitEdges), keep
 * segments whose two sides differ in membership and trace them into rings (TraceRegion), nest
 * holes (Assemble), and emit Polygon or MultiPolygon JSON (ToGeometry).
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>Planar polygon stitching works in projected metres: a local equirectangular frame centred on the
/// middle of the working area.</summary>
public static class SMapGeo
{
    /// <summary>
    /// Radius in metres used by the haversine Distance, by the local degree-to-metre scales and by
    /// Circle; one degree of latitude is about 111195 m with it.
    /// </summary>
    const double EarthRadius = 6371008.8;
    /// <summary>
    /// Radius used only by RingArea for spherical polygon area.
    /// </summary>
    const double AreaRadius = 6378137;
    /// <summary>
    /// VKey multiplies projected metre coordinates by this before rounding, so positions closer
    /// than about 1e-5 m share a key and become one Vertex in TraceRegion.
    /// </summary>
    const double KeyScale = 1e5;

    // --- straightforward geometry ---

    public static double Distance(double[] a, double[] b)
    {
        // Haversine great-circle distance in metres; only indices 0 and 1 are read, so a third
        // element such as altitude is ignored. Example: [0,0] to [0,1] gives h ≈ 7.615e-5, sqrt ≈
        // 0.0087265, distance ≈ 111195 m.
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var dLat = Rad(b[1] - a[1]);
        var dLng = Rad(b[0] - a[0]);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(a[1])) * Math.Cos(Rad(b[1])) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        // Rounding can push sqrt(h) slightly above 1 for nearly antipodal points, where Asin would
        // return NaN; Math.Min clamps it.
        return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>
    /// Sums haversine segment lengths in metres; accepts a LineString, a Feature wrapping one, or a
    /// bare array of positions, and a line of zero or one position gives 0.
    /// </summary>
    public static double Length(JsonNode? line)
    {
        var c = LineCoords(line);
        return LengthOf(c);
    }

    /// <summary>Null when no position was read.</summary>
    public static double[]? Bounds(JsonNode? geojson)
    {
        double[]? b = null;
        void Add(double lng, double lat)
        {
            // b stays null until the first position, then each position widens [minLng, minLat,
            // maxLng, maxLat]. Example: [1,5] then [3,2] gives [1,2,3,5].
            if (b == null) b = [lng, lat, lng, lat];
            else { b[0] = Math.Min(b[0], lng); b[1] = Math.Min(b[1], lat); b[2] = Math.Max(b[2], lng); b[3] = Math.Max(b[3], lat); }
        }
        void Walk(JsonNode? v)
        {
            switch (v)
            {
                case null: return;
                // An array whose first element is a number is one position; any other array is
                // recursed, so coordinates of any nesting depth are covered without checking the
                // geometry type.
                case JsonArray arr when arr.Count > 0 && IsNumber(arr[0]): Add(Num(arr[0]), arr.Count > 1 ? Num(arr[1]) : double.NaN); return;
                case JsonArray arr: foreach (var x in arr) Walk(x); return;
                case not JsonObject: return;
            }
            var obj = (JsonObject)v;
            switch (TypeOf(obj))
            {
                case "FeatureCollection":
                    if (obj["features"] is JsonArray fs) foreach (var f in fs) Walk(f);
                    return;
                case "Feature": Walk(obj["geometry"]); return;
                case "GeometryCollection":
                    if (obj["geometries"] is JsonArray gs) foreach (var g in gs) Walk(g);
                    return;
                // Any other object, including an unnamed type, is measured through its coordinates
                // member; an object without one adds nothing.
                default: Walk(obj["coordinates"]); return;
            }
        }
        Walk(geojson);
        return b;
    }

    public static bool PointInPolygon(double[] point, JsonNode? polygon)
    {
        ArgumentNullException.ThrowIfNull(point);
        // A Feature is unwrapped; a bare array is then read as one outer ring, a Polygon as its
        // ring list, a MultiPolygon as one ring list per polygon, and anything else throws.
        var g = GeometryOf(polygon);
        List<List<List<double[]>>> polys;
        if (g is JsonArray multi) polys = [[multi.Select(Pos).ToList()]];
        else if (g is JsonObject o && TypeOf(o) == "Polygon" && o["coordinates"] is JsonArray pr) polys = [Rings(pr)];
        else if (g is JsonObject mo && TypeOf(mo) == "MultiPolygon" && mo["coordinates"] is JsonArray mc) polys = [.. mc.Select(p => Rings(AsArray(p)))];
        else throw new ArgumentException("sMap: not a polygon", nameof(polygon));
        // Even-odd test in raw degrees: a polygon holds the point when its outer ring does and no
        // hole does, and the result is true if any polygon holds it. Points exactly on an edge may
        // go either way.
        return polys.Any(rings => InPolygon(point, rings));
    }

    // --- spatial measures ---

    /// <summary>Null for an empty line.</summary>
    public static SMapNearestPoint? NearestPointOnLine(JsonNode? line, double[] point)
    {
        ArgumentNullException.ThrowIfNull(point);
        var c = LineCoords(line);
        var p = point;
        // An empty line returns null before any projection.
        if (c.Count == 0) return null;
        // kx and ky convert degrees to metres near the query point, with longitude shrunk by the
        // cosine of its latitude, so each segment is measured flat with the point at the origin;
        // accuracy falls with distance from the point.
        var kx = Math.Cos(Rad(p[1])) * Rad(1) * EarthRadius;
        var ky = Rad(1) * EarthRadius;
        SMapNearestPoint? best = null;
        double sofar = 0;
        // Math.Max(1, …) lets a one-position line still run once with a and b both that position,
        // so the result is that position.
        for (var i = 0; i < Math.Max(1, c.Count - 1); i++)
        {
            var a = c[i]; var b = c[Math.Min(i + 1, c.Count - 1)];
            var ax = (a[0] - p[0]) * kx; var ay = (a[1] - p[1]) * ky;
            var bx = (b[0] - p[0]) * kx; var by = (b[1] - p[1]) * ky;
            var dx = bx - ax; var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            // u is the origin's projection onto segment ab clamped to [0,1]; a zero-length segment
            // uses 0. Example: a at (-10,0) and b at (10,0) metres give dx = 20, u = 200/400 =
            // 0.5, q = (0,0) and dist 0.
            var u = len2 != 0 ? Math.Max(0, Math.Min(1, -(ax * dx + ay * dy) / len2)) : 0;
            var qx = ax + u * dx; var qy = ay + u * dy;
            var dist = Math.Sqrt(qx * qx + qy * qy);
            // The along-line offset uses the haversine length scaled by u, while dist is the flat
            // distance; the fourth argument is therefore metres from the line's start.
            var seg = Distance(a, b);
            // Strict < keeps the earlier segment on a tie, so a vertex shared by two segments
            // reports the lower index.
            if (best == null || dist < best.Distance)
                best = new SMapNearestPoint([p[0] + qx / kx, p[1] + qy / ky], dist, i, sofar + seg * u);
            sofar += seg;
        }
        return best;
    }

    /// <summary>
    /// Infinity for an empty line, so a less-than test against any finite threshold fails.
    /// </summary>
    public static double DistanceToLine(JsonNode? line, double[] point) => NearestPointOnLine(line, point)?.Distance ?? double.PositiveInfinity;

    // --- polyline ---

    /// <summary>The precision-5 delta encoding.</summary>
    public static IReadOnlyList<double[]> DecodePolyline(string text, int precision = 5)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Decoded integers are divided by this; precision 6 divides by 1e6.
        var factor = Math.Pow(10, precision);
        // Surrounding whitespace is stripped; whitespace inside the text fails the character range
        // check.
        var s = text.Trim();
        var i = 0;
        double Next()
        {
            // Next reads one signed number: each character minus 63 is a 6-bit group whose low 5
            // bits are data, least significant first, and whose 32 bit means another group
            // follows. Doubles hold the total, so long runs don't overflow an int.
            double result = 0, bit = 1;
            int b;
            do
            {
                if (i >= s.Length) throw new FormatException("sMap: the polyline ends early");
                var c = s[i++];
                b = c - 63;
                if (b < 0 || b > 63) throw new FormatException("sMap: not an encoded polyline");
                result += (b & 31) * bit;
                bit *= 32;
            } while (b >= 32);
            // Undoes the zigzag sign: even totals are non-negative halves, odd totals negative.
            // Example: '?' (0) gives 0, '@' (1) gives -1, 'A' (2) gives 1.
            return result % 2 == 0 ? result / 2 : -(result + 1) / 2;
        }

        double lat = 0, lng = 0;
        var points = new List<double[]>();
        // Latitude and longitude deltas alternate and add onto the previous values; text that
        // stops after a latitude throws from Next, and output positions are [lng, lat].
        while (i < s.Length)
        {
            lat += Next();
            lng += Next();
            points.Add([lng / factor, lat / factor]);
        }
        return points;
    }

    public static string EncodePolyline(IEnumerable<double[]> coordinates, int precision = 5)
    {
        ArgumentNullException.ThrowIfNull(coordinates);
        var factor = Math.Pow(10, precision);
        var sb = new StringBuilder();
        void Enc(double v)
        {
            // Zigzag sign folding: -1 becomes 1, 1 becomes 2, 0 stays 0, matching the decoder.
            var n = v < 0 ? -2 * v - 1 : 2 * v;
            // Emits 5 bits per character, low first, with 32 set on every group but the last, plus
            // 63. Example: 40 gives 8|32 = 40, char 103 'g', then 1 + 63, char 64 '@'.
            while (n >= 32) { sb.Append((char)((32 | (long)(n % 32)) + 63)); n = Math.Floor(n / 32); }
            sb.Append((char)(n + 63));
        }
        double lat = 0, lng = 0;
        foreach (var c in coordinates)
        {
            // Positions are rounded to integer units before differencing, and lat and lng keep the
            // rounded absolutes, so rounding error doesn't build up along the line.
            var la = JsRound(c[1] * factor);
            var ln = JsRound(c[0] * factor);
            // Latitude is written before longitude, the order DecodePolyline reads.
            Enc(la - lat);
            Enc(ln - lng);
            lat = la; lng = ln;
        }
        return sb.ToString();
    }

    // --- turf's spherical polygon area (metres squared) ---

    public static double Area(JsonNode? geojson) => PartsOf(geojson).Polygons.Sum(PolygonArea);

    /// <summary>
    /// Bounds supplies the projection centre; input without any position gives null.
    /// </summary>
    public static double[]? Centroid(JsonNode? geojson) => CentroidOf(PartsOf(geojson), Bounds(geojson));

    public static double[]? PointOnFeature(JsonNode? geojson)
    {
        var parts = PartsOf(geojson);
        // Preference goes polygons, then lines, then points: the largest spherical area, the
        // longest line, or the first point, with strict > keeping the earliest on a tie.
        if (parts.Polygons.Count > 0)
        {
            var best = parts.Polygons[0];
            foreach (var p in parts.Polygons) if (PolygonArea(p) > PolygonArea(best)) best = p;
            // Inside returns the centroid when the polygon contains it, otherwise a point found by
            // horizontal scans.
            return Inside(best);
        }
        if (parts.Lines.Count > 0)
        {
            var best = parts.Lines[0];
            foreach (var l in parts.Lines) if (LengthOf(l) > LengthOf(best)) best = l;
            return MiddleOfLine(best);
        }
        // A new two-element array is returned, not the stored position.
        return parts.Points.Count > 0 ? [parts.Points[0][0], parts.Points[0][1]] : null;
    }

    /// <summary>A polygon approximating a circle. Zero steps are 64, anything under 3 is 3.</summary>
    public static JsonObject Circle(double[] center, double metres, int steps = 64)
    {
        ArgumentNullException.ThrowIfNull(center);
        var n = Math.Max(3, steps == 0 ? 64 : steps);
        // A NaN radius becomes 0, which yields n copies of the centre.
        var meters = double.IsNaN(metres) ? 0 : metres;
        // Angular distance in radians; 1000 m gives about 1.57e-4.
        var d = meters / EarthRadius;
        var lat1 = Rad(center[1]);
        var lng1 = Rad(center[0]);
        var ring = new List<double[]>(n + 1);
        for (var k = 0; k < n; k++)
        {
            // Bearings run 0, -2π/n, -4π/n … from north, so vertices step counter-clockwise.
            var brng = -2 * Math.PI * k / n;
            // Spherical destination-point formula: the latitude and longitude reached by
            // travelling d radians from the centre on bearing brng.
            var lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(brng));
            var lng2 = lng1 + Math.Atan2(Math.Sin(brng) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            ring.Add([lng2 * 180 / Math.PI, lat2 * 180 / Math.PI]);
        }
        // A cloned first vertex closes the ring, giving n + 1 positions that are independent
        // arrays.
        ring.Add((double[])ring[0].Clone());
        return PolygonJson([ring]);
    }

    // --- union and buffer ---

    public static JsonObject? Union(params JsonNode?[] geojson)
    {
        ArgumentNullException.ThrowIfNull(geojson);
        var polys = new List<List<List<double[]>>>();
        foreach (var g in geojson) polys.AddRange(PartsOf(g).Polygons);
        // Only polygons take part; input with no polygon gives null.
        if (polys.Count == 0) return null;
        var P = new Flat(MiddleOfBounds(BoundsOfPolygons(polys)!));
        var shapes = polys
            .Select(rings => ShapeOf([.. rings.Select(r => r.Select(P.To).ToList())]))
            .ToList();
        // A location is in the union when any shape contains it; TraceRegion calls this with a
        // per-shape membership probe for each side of each boundary segment.
        var members = TraceRegion(shapes, member => { for (var k = 0; k < shapes.Count; k++) if (member(k)) return true; return false; });
        // Assemble nests holes into outers, and ToGeometry maps rings back to degrees.
        return ToGeometry(Assemble(members), P);
    }

    public static JsonObject? Buffer(JsonNode? geojson, double metres, int steps = 8)
    {
        var m = double.IsNaN(metres) ? 0 : metres;
        // n is twice the step count, at least 4: the default 8 gives 16 segments per stadium
        // half-circle and 32 around each point circle.
        var n = Math.Max(2, steps == 0 ? 8 : steps) * 2;
        var parts = PartsOf(geojson);
        var b = Bounds(geojson);
        // Input with no positions gives null.
        if (b == null) return null;
        var P = new Flat(MiddleOfBounds(b));
        var islands = parts.Polygons
            .Select(rings => ShapeOf([.. rings.Select(ring => ring.Select(P.To).ToList())]))
            .ToList();
        // A zero radius dissolves the polygons through Union; input holding only points or lines
        // gives null.
        if (m == 0)
            return islands.Count > 0 ? Union(geojson) : null;
        var radius = Math.Abs(m);
        var bumps = new List<Shape>();
        // Each point becomes a flat circle of the radius, each line segment a stadium, and a
        // one-position line a circle; consecutive identical positions add no stadium.
        foreach (var p in parts.Points) bumps.Add(ShapeOf([FlatCircle(P.To(p), radius, n * 2)]));
        foreach (var ln in parts.Lines)
        {
            var l = ln.Select(P.To).ToList();
            if (l.Count == 1) bumps.Add(ShapeOf([FlatCircle(l[0], radius, n * 2)]));
            for (var i = 1; i < l.Count; i++)
                if (l[i][0] != l[i - 1][0] || l[i][1] != l[i - 1][1])
                    bumps.Add(ShapeOf([Stadium(l[i - 1], l[i], radius, n)]));
        }
        // Seams are stadiums along every polygon edge, holes included; they grow polygons for a
        // positive radius and are cut out of them for a negative one.
        var seams = new List<Shape>();
        foreach (var sh in islands)
            foreach (var ring in sh.Rings)
                for (var i = 1; i < ring.Count; i++)
                    if (ring[i][0] != ring[i - 1][0] || ring[i][1] != ring[i - 1][1])
                        seams.Add(ShapeOf([Stadium(ring[i - 1], ring[i], radius, n)]));
        List<Shape> shapes;
        Func<Func<int, bool>, bool> isIn;
        if (m > 0)
        {
            // Positive radius: the region covered by any polygon, point circle, line stadium or
            // seam.
            shapes = [.. islands, .. bumps, .. seams];
            isIn = member => { for (var k = 0; k < shapes.Count; k++) if (member(k)) return true; return false; };
        }
        else
        {
            // Negative radius erodes: points and lines are dropped, and a location stays only if
            // some polygon contains it and no seam covers it, meaning it is farther than the
            // radius from every edge.
            shapes = [.. islands, .. seams];
            var islandCount = islands.Count;
            // The closure depends on the order above: indices below islandCount are polygons, the
            // rest seams.
            isIn = member =>
            {
                var inIsland = false;
                for (var k = 0; k < islandCount && !inIsland; k++) inIsland = member(k);
                if (!inIsland) return false;
                for (var k = islandCount; k < shapes.Count; k++) if (member(k)) return false;
                return true;
            };
        }
        var members = TraceRegion(shapes, isIn);
        return ToGeometry(Assemble(members), P);
    }

    // --- simplification and self-intersection ---

    /// <summary>Returns a simplified copy; geometries without lines or rings come back as copies.</summary>
    public static JsonNode Simplify(JsonNode? geojson, double metres = 1)
    {
        ArgumentNullException.ThrowIfNull(geojson);
        // Tolerance in projected metres; negative or NaN becomes 0, which still drops vertices
        // lying exactly on a chord.
        var tol = Math.Max(0, double.IsNaN(metres) ? 0 : metres);
        var b = Bounds(geojson);
        // Input with no positions comes back as an unchanged clone.
        if (b == null) return geojson.DeepClone();
        var P = new Flat(MiddleOfBounds(b));

        JsonArray Line(JsonArray l)
        {
            // Two or fewer positions have nothing to drop.
            if (l.Count <= 2) return (JsonArray)l.DeepClone();
            // Dp flags positions in projected metres, but the kept entries are copied from the
            // original JSON, so their numbers and any altitude stay as they were.
            var keep = Dp(l.Select(c => P.To(SMapGeo.Pos(c))).ToList(), tol);
            var kept = new JsonArray();
            for (var i = 0; i < l.Count; i++) if (keep[i]) kept.Add(l[i]?.DeepClone());
            return kept;
        }
        JsonArray Ring(JsonArray r)
        {
            // Four positions or fewer is at most a closed triangle, so the ring is kept whole.
            if (r.Count <= 4) return (JsonArray)r.DeepClone();
            var pts = r.Select(c => P.To(SMapGeo.Pos(c))).ToList();
            // A closed ring starts and ends at the same point, which gives Douglas–Peucker no
            // chord; the ring is split at the vertex farthest from its start and each half is
            // simplified, both keeping that vertex.
            var far = 1; var farD = -1.0;
            for (var i = 1; i < pts.Count - 1; i++)
            {
                var d = Math.Pow(pts[i][0] - pts[0][0], 2) + Math.Pow(pts[i][1] - pts[0][1], 2);
                if (d > farD) { farD = d; far = i; }
            }
            var a = Dp(pts.GetRange(0, far + 1), tol);
            var z = Dp(pts.GetRange(far, pts.Count - far), tol);
            var kept = new JsonArray();
            // Index far is in both halves; the first half's flag decides it, and it is kept as an
            // endpoint of each.
            for (var i = 0; i < r.Count; i++) if (i <= far ? a[i] : z[i - far]) kept.Add(r[i]?.DeepClone());
            // Fewer than four survivors cannot form a closed ring, so the original ring is
            // returned.
            return kept.Count < 4 ? (JsonArray)r.DeepClone() : kept;
        }

        // The incoming type is reused, so a LineString stays a LineString and so on.
        JsonObject Code(JsonArray coords, string? type) => new() { ["type"] = type, ["coordinates"] = coords };

        JsonNode? Each(JsonNode? g)
        {
            // Non-object nodes are cloned as they are.
            if (g is not JsonObject o) return g?.DeepClone();
            var type = TypeOf(o);
            var co = o["coordinates"] as JsonArray;
            switch (type)
            {
                case "LineString" when co != null: return Code(Line(co), type);
                case "MultiLineString" when co != null: return Code(new JsonArray(co.Select(l => (JsonNode?)Line(AsArray(l))).ToArray()), type);
                case "Polygon" when co != null: return Code(new JsonArray(co.Select(r => (JsonNode?)Ring(AsArray(r))).ToArray()), type);
                case "MultiPolygon" when co != null: return Code(new JsonArray(co.Select(p => (JsonNode?)new JsonArray(AsArray(p).Select(r => (JsonNode?)Ring(AsArray(r))).ToArray())).ToArray()), type);
                case "GeometryCollection" when o["geometries"] is JsonArray gs:
                    return new JsonObject { ["type"] = type, ["geometries"] = new JsonArray(gs.Select(x => (JsonNode?)Each(x)).ToArray()) };
            }
            // Points, unnamed types and objects without coordinates are cloned unchanged.
            return o.DeepClone();
        }

        // Features and FeatureCollections are cloned whole, keeping properties and other members,
        // and only their geometry or features are replaced.
        JsonNode? Visit(JsonNode? v)
        {
            if (v is JsonObject o)
            {
                var type = TypeOf(o);
                if (type == "FeatureCollection" && o["features"] is JsonArray fs)
                {
                    var copy = (JsonObject)o.DeepClone();
                    copy["features"] = new JsonArray(fs.Select(f => Visit(f)).ToArray());
                    return copy;
                }
                if (type == "Feature")
                {
                    var copy = (JsonObject)o.DeepClone();
                    copy["geometry"] = Each(o["geometry"]);
                    return copy;
                }
            }
            return Each(v);
        }

        return Visit(geojson) ?? geojson.DeepClone();
    }

    public static bool SelfIntersects(JsonNode? geojson)
    {
        var parts = PartsOf(geojson);
        // Each line is checked alone; one with more than three positions that ends where it starts
        // counts as closed, so its first and last edges may share that point.
        if (parts.Lines.Any(l => Check([new Chain(l, l.Count > 3 && l[0][0] == l[^1][0] && l[0][1] == l[^1][1])]))) return true;
        // All rings of one polygon are checked together, so a hole meeting its outer ring or
        // another hole counts; different polygons of a MultiPolygon are not compared.
        return parts.Polygons.Any(rings => Check(rings.Select(r => new Chain(r, true)).ToList()));
    }

    // --- internals ---------------------------------------------------

    static double Rad(double d) => d * Math.PI / 180;
    /// <summary>
    /// Halves round toward positive infinity: 2.5 gives 3 and -2.5 gives -2, unlike the default
    /// Math.Round, which gives 2 for 2.5.
    /// </summary>
    static double JsRound(double x) { var f = Math.Floor(x); return x - f >= 0.5 ? f + 1 : f; }

    static bool IsNumber(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number;
    /// <summary>
    /// Tries a direct double, then reparses the JSON number text, then a numeric string; anything
    /// else becomes NaN rather than throwing.
    /// </summary>
    static double Num(JsonNode? n)
    {
        if (n is JsonValue v)
        {
            if (v.TryGetValue(out double d)) return d;
            if (v.GetValueKind() == JsonValueKind.Number) return double.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (v.TryGetValue(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
        }
        return double.NaN;
    }
    /// <summary>
    /// Null when type is missing or not a string.
    /// </summary>
    static string? TypeOf(JsonObject o) => o["type"] is JsonValue v && v.TryGetValue(out string? t) ? t : null;
    /// <summary>
    /// A non-array, null included, becomes an empty array so callers iterate nothing.
    /// </summary>
    static JsonArray AsArray(JsonNode? n) => n as JsonArray ?? new JsonArray();

    /// <summary>
    /// Reads [lng, lat, …], a Point, a Feature wrapping one, or an object with lng or lon and lat;
    /// missing numbers become NaN, and any other node, null included, throws.
    /// </summary>
    static double[] Pos(JsonNode? v) => v switch
    {
        JsonArray arr => [arr.Count > 0 ? Num(arr[0]) : double.NaN, arr.Count > 1 ? Num(arr[1]) : double.NaN],
        JsonObject o => TypeOf(o) switch { "Feature" => Pos(o["geometry"]), "Point" => Pos(o["coordinates"]), _ => [Num(o["lng"] ?? o["lon"]), Num(o["lat"])] },
        _ => throw new ArgumentException("sMap: not a position"),
    };

    /// <summary>
    /// Only a Feature is unwrapped; any other node passes through.
    /// </summary>
    static JsonNode? GeometryOf(JsonNode? v) => v is JsonObject o && TypeOf(o) == "Feature" ? o["geometry"] : v;

    static List<List<double[]>> Rings(JsonArray a) => [.. a.Select(r => AsArray(r).Select(Pos).ToList())];

    /// <summary>
    /// Only a LineString or a bare position array is a line here; a MultiLineString or anything
    /// else throws.
    /// </summary>
    static List<double[]> LineCoords(JsonNode? line) => GeometryOf(line) switch
    {
        JsonArray arr => [.. arr.Select(Pos)],
        JsonObject o when TypeOf(o) == "LineString" => [.. AsArray(o["coordinates"]).Select(Pos)],
        var g => throw new ArgumentException("sMap: not a line", nameof(line)),
    };

    static double LengthOf(List<double[]> c)
    {
        var total = 0.0;
        for (var i = 1; i < c.Count; i++) total += Distance(c[i - 1], c[i]);
        return total;
    }

    /// <summary>
    /// An empty ring, or one already closed, is returned as the same list; otherwise a new list
    /// ends with the first position's own array.
    /// </summary>
    static List<double[]> ClosedRing(List<double[]> r)
    {
        if (r.Count == 0) return r;
        var a = r[0];
        var z = r[^1];
        if (a[0] == z[0] && a[1] == z[1]) return r;
        return [.. r, a];
    }

    /// <summary>
    /// Flattened input: each polygon is a list of closed rings with the outer ring first, each line
    /// a list of positions, each point one position.
    /// </summary>
    sealed class Parts
    {
        internal readonly List<List<List<double[]>>> Polygons = [];
        internal readonly List<List<double[]>> Lines = [];
        internal readonly List<double[]> Points = [];
    }

    static Parts PartsOf(JsonNode? input)
    {
        var output = new Parts();
        void View(JsonNode? v)
        {
            switch (v)
            {
                case null: return;
                // An array of positions is read as a one-ring polygon; a deeper bare array
                // recurses, so an array of rings yields one polygon per ring, not one polygon with
                // holes, and a lone bare position is ignored.
                case JsonArray arr when arr.Count > 0 && arr[0] is JsonArray a0 && a0.Count > 0 && IsNumber(a0[0]):
                    output.Polygons.Add([ClosedRing([.. arr.Select(Pos)])]);
                    return;
                case JsonArray arr: foreach (var x in arr) View(x); return;
                case not JsonObject: return;
            }
            var obj = (JsonObject)v;
            var type = TypeOf(obj);
            switch (type)
            {
                case "FeatureCollection":
                    if (obj["features"] is JsonArray fs) foreach (var f in fs) View(f);
                    return;
                case "Feature": View(obj["geometry"]); return;
                case "GeometryCollection":
                    if (obj["geometries"] is JsonArray gs) foreach (var g in gs) View(g);
                    return;
            }
            // Geometry objects without a coordinates array add nothing.
            if (obj["coordinates"] is not JsonArray coords) return;
            switch (type)
            {
                case "Polygon":
                    // Empty polygon entries are skipped, so every stored polygon has a ring at
                    // index 0.
                    if (coords.Count > 0) output.Polygons.Add([.. coords.Select(r => ClosedRing([.. AsArray(r).Select(Pos)]))]);
                    break;
                case "MultiPolygon":
                    foreach (var poly in coords)
                    {
                        var arr = AsArray(poly);
                        if (arr.Count > 0) output.Polygons.Add([.. arr.Select(r => ClosedRing([.. AsArray(r).Select(Pos)]))]);
                    }
                    break;
                case "LineString":
                    if (coords.Count > 0) output.Lines.Add([.. coords.Select(Pos)]);
                    break;
                case "MultiLineString":
                    foreach (var l in coords)
                    {
                        var arr = AsArray(l);
                        if (arr.Count > 0) output.Lines.Add([.. arr.Select(Pos)]);
                    }
                    break;
                case "Point":
                    // Point coordinates are one position, read directly by Pos.
                    if (coords.Count > 0) output.Points.Add(Pos(coords));
                    break;
                case "MultiPoint":
                    foreach (var p in coords) output.Points.Add(Pos(p));
                    break;
            }
        }
        View(input);
        return output;
    }

    /// <summary>
    /// Same [minX, minY, maxX, maxY] layout as Bounds; null when no ring has a position.
    /// </summary>
    static double[]? BoundsOfPolygons(List<List<List<double[]>>> polys)
    {
        double[]? b = null;
        foreach (var rings in polys)
            foreach (var ring in rings)
                foreach (var c in ring)
                {
                    if (b == null) b = [c[0], c[1], c[0], c[1]];
                    else { b[0] = Math.Min(b[0], c[0]); b[1] = Math.Min(b[1], c[1]); b[2] = Math.Max(b[2], c[0]); b[3] = Math.Max(b[3], c[1]); }
                }
        return b;
    }

    /// <summary>
    /// Box centre, used as the Flat origin; [0,10,4,20] gives [2,15].
    /// </summary>
    static double[] MiddleOfBounds(double[] b) => [(b[0] + b[2]) / 2, (b[1] + b[3]) / 2];

    /// <summary>Signed flat-plane area; positive for counter-clockwise rings.</summary>
    static double PlanarRingArea(List<double[]> r)
    {
        // Shoelace sum with (i+1) % n wrapping last to first, so closed and open rings give the
        // same value. Example: (0,0),(1,0),(1,1),(0,1) sums 0 + 1 + 1 + 0 = 2, area 1.
        double sum = 0;
        for (int i = 0, n = r.Count; i < n; i++)
        {
            var a = r[i]; var b = r[(i + 1) % n];
            sum += a[0] * b[1] - b[0] * a[1];
        }
        return sum / 2;
    }

    static double RingArea(List<double[]> ring)
    {
        // The ring must be closed: n leaves out the repeated last position, and fewer than three
        // distinct vertices give 0.
        var n = ring.Count - 1;
        if (n < 3) return 0;
        double total = 0;
        for (var i = 0; i < n; i++)
        {
            var prev = ring[(i + n - 1) % n];
            var cur = ring[i];
            var next = ring[(i + 1) % n];
            // Each vertex adds the longitude difference of its neighbours times the sine of its
            // latitude; the sign follows winding and PolygonArea drops it.
            total += (Rad(next[0]) - Rad(prev[0])) * Math.Sin(Rad(cur[1]));
        }
        return total * AreaRadius * AreaRadius / 2;
    }

    static double PolygonArea(List<List<double[]>> rings)
    {
        // Outer area minus every hole by absolute value, floored at 0 so oversized holes can't
        // make it negative.
        var total = Math.Abs(RingArea(rings[0]));
        for (var i = 1; i < rings.Count; i++) total -= Math.Abs(RingArea(rings[i]));
        return Math.Max(0, total);
    }

    /// <summary>Area-weighted over polygons, path-length-weighted over lines, the mean of the points otherwise.</summary>
    static double[]? CentroidOf(Parts parts, double[]? b)
    {
        if (b == null) return null;
        var P = new Flat(MiddleOfBounds(b));
        double sx = 0, sy = 0, total = 0;
        if (parts.Polygons.Count > 0)
        {
            foreach (var rings in parts.Polygons)
            {
                for (var ri = 0; ri < rings.Count; ri++)
                {
                    // The closing position is dropped so it isn't counted twice; the loops below
                    // wrap around on their own.
                    var flat = rings[ri].Take(Math.Max(0, rings[ri].Count - 1)).Select(P.To).ToList();
                    var g = PlanarRingArea(flat);
                    // sign makes the outer ring add and every hole subtract, whichever way each is
                    // wound.
                    var sign = ri == 0 ? (g < 0 ? -1 : 1) : (g < 0 ? 1 : -1);
                    double cx = 0, cy = 0;
                    for (int i = 0, n = flat.Count; i < n; i++)
                    {
                        var a = flat[i]; var c = flat[(i + 1) % n];
                        var cross = a[0] * c[1] - c[0] * a[1];
                        // Polygon centroid terms (x_i + x_{i+1})·cross; dividing the summed
                        // sign·cx/6 by the summed signed area at the end weights each ring by its
                        // area.
                        cx += (a[0] + c[0]) * cross;
                        cy += (a[1] + c[1]) * cross;
                    }
                    if (g != 0) { sx += sign * cx / 6; sy += sign * cy / 6; total += sign * g; }
                }
            }
            // A total area of about zero falls through to lines, then to averaging positions.
            if (Math.Abs(total) > 1e-9) return P.From([sx / total, sy / total]);
        }
        if (parts.Lines.Count > 0)
        {
            sx = sy = total = 0;
            foreach (var line in parts.Lines)
            {
                for (var i = 1; i < line.Count; i++)
                {
                    var a = P.To(line[i - 1]);
                    var c = P.To(line[i]);
                    // Each segment adds its midpoint weighted by its flat length.
                    var len = Math.Sqrt(Math.Pow(c[0] - a[0], 2) + Math.Pow(c[1] - a[1], 2));
                    sx += (a[0] + c[0]) / 2 * len;
                    sy += (a[1] + c[1]) / 2 * len;
                    total += len;
                }
            }
            if (total > 0) return P.From([sx / total, sy / total]);
        }
        // Points, when present, are averaged alone; otherwise every line and ring position is
        // averaged, closing duplicates included.
        List<double[]>? flatPts = parts.Points.Count > 0 ? parts.Points : [.. parts.Lines.SelectMany(l => l), .. parts.Polygons.SelectMany(rs => rs.SelectMany(r => r))];
        if (flatPts.Count == 0) return null;
        var proj = flatPts.Select(P.To).ToList();
        return P.From([proj.Sum(p => p[0]) / proj.Count, proj.Sum(p => p[1]) / proj.Count]);
    }

    static double[]? MiddleOfLine(List<double[]> line)
    {
        // Finds the point halfway along by haversine length. Example: segments of 100 m and 300 m
        // give target 200, so the second segment is used with u = 100/300.
        double total = 0;
        for (var i = 1; i < line.Count; i++) total += Distance(line[i - 1], line[i]);
        var target = total / 2;
        for (var i = 1; i < line.Count; i++)
        {
            var seg = Distance(line[i - 1], line[i]);
            // Zero-length segments are passed over; a line of total length 0 reaches the end and
            // returns its first position, an empty line null.
            if (target <= seg && seg > 0)
            {
                var u = target / seg;
                return [line[i - 1][0] + (line[i][0] - line[i - 1][0]) * u, line[i - 1][1] + (line[i][1] - line[i - 1][1]) * u];
            }
            target -= seg;
        }
        return line.Count > 0 ? [line[0][0], line[0][1]] : null;
    }

    static bool InRing(double[] p, List<double[]> ring)
    {
        var inside = false;
        // Even-odd ray cast toward +x; j starts at the last index so the wrap edge is tested too,
        // and the straddle test excludes horizontal edges, so yj - yi is never zero in the
        // division.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var (xi, yi) = (ring[i][0], ring[i][1]);
            var (xj, yj) = (ring[j][0], ring[j][1]);
            if (yi > p[1] != yj > p[1] && p[0] < (xj - xi) * (p[1] - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    static bool InPolygon(double[] p, List<List<double[]>> rings)
    {
        // An empty ring list holds nothing.
        if (rings.Count == 0 || !InRing(p, rings[0])) return false;
        for (var h = 1; h < rings.Count; h++) if (InRing(p, rings[h])) return false;
        return true;
    }

    static double[] Inside(List<List<double[]>> rings)
    {
        // The one polygon is wrapped in a Parts so CentroidOf can be reused.
        var poly = new Parts { Polygons = { rings } };
        var b = BoundsOfPolygons(poly.Polygons)!;
        var cen = CentroidOf(poly, b);
        if (cen != null && InPolygon(cen, rings)) return cen;
        // Scan rows: the centroid's latitude first, then 15 evenly spaced latitudes strictly
        // inside the box.
        List<double> rows = [cen != null ? cen[1] : (b[1] + b[3]) / 2];
        for (var k = 1; k < 16; k++) rows.Add(b[1] + (b[3] - b[1]) * (k / 16.0));
        foreach (var y in rows)
        {
            List<double> xs = [];
            // Crossing longitudes of the row with every ring edge, holes included; horizontal
            // edges never straddle.
            foreach (var r in rings)
                for (var i = 1; i < r.Count; i++)
                    if (r[i - 1][1] > y != r[i][1] > y)
                        xs.Add(r[i - 1][0] + (y - r[i - 1][1]) / (r[i][1] - r[i - 1][1]) * (r[i][0] - r[i - 1][0]));
            xs.Sort();
            double[]? best = null;
            // Sorted crossings pair into inside runs by even-odd; the widest run's midpoint is
            // returned, and the outer ring's first vertex is the last resort.
            for (var i = 0; i + 1 < xs.Count; i += 2)
                if (best == null || xs[i + 1] - xs[i] > best[1] - best[0]) best = [xs[i], xs[i + 1]];
            if (best is { } bestRun && bestRun[1] > bestRun[0]) return [(bestRun[0] + bestRun[1]) / 2, y];
        }
        return [rings[0][0][0], rings[0][0][1]];
    }

    /// <summary>
    /// Example: (1.234567, -2.0) gives "123457,-200000".
    /// </summary>
    static string VKey(double[] p) => ((long)JsRound(p[0] * KeyScale)).ToString(CultureInfo.InvariantCulture) + "," + ((long)JsRound(p[1] * KeyScale)).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Z part of the 2D cross product; positive when b lies counter-clockwise of a.
    /// </summary>
    static double Cross2(double ax, double ay, double bx, double by) => ax * by - ay * bx;

    /// <summary>
    /// Local equirectangular projection to metres east and north of an origin, with east scaled by
    /// the cosine of the origin's latitude; at latitude 60, kx ≈ 55597 m per degree.
    /// </summary>
    sealed class Flat
    {
        readonly double lng0, lat0, kx, ky;
        internal Flat(double[] at)
        {
            lng0 = at[0]; lat0 = at[1];
            kx = Math.Cos(Rad(lat0)) * Rad(1) * EarthRadius;
            ky = Rad(1) * EarthRadius;
            // Near a pole the cosine reaches 0, so kx is floored to keep From from dividing by
            // zero.
            if (Math.Abs(kx) < 1e-9) kx = 1e-9;
        }
        internal double[] To(double[] c) => [(c[0] - lng0) * kx, (c[1] - lat0) * ky];
        internal double[] From(double[] p) => [lng0 + p[0] / kx, lat0 + p[1] / ky];
    }

    /// <summary>
    /// Rings in projected metres, outer first, plus the outer ring's box for a quick reject.
    /// </summary>
    sealed class Shape
    {
        internal readonly List<List<double[]>> Rings;
        internal readonly double[] Box;
        internal Shape(List<List<double[]>> rings, double[] box) { Rings = rings; Box = box; }
    }

    /// <summary>
    /// The box is taken from rings[0] only.
    /// </summary>
    static Shape ShapeOf(List<List<double[]>> rings)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var c in rings[0])
        {
            minX = Math.Min(minX, c[0]); minY = Math.Min(minY, c[1]);
            maxX = Math.Max(maxX, c[0]); maxY = Math.Max(maxY, c[1]);
        }
        return new Shape(rings, [minX, minY, maxX, maxY]);
    }

    /// <summary>
    /// Box rejection first, then the even-odd tests against the outer ring and each hole.
    /// </summary>
    static bool InShape(double[] p, Shape shape)
    {
        var b = shape.Box;
        if (p[0] < b[0] || p[0] > b[2] || p[1] < b[1] || p[1] > b[3]) return false;
        if (!InRing(p, shape.Rings[0])) return false;
        for (var r = 1; r < shape.Rings.Count; r++) if (InRing(p, shape.Rings[r])) return false;
        return true;
    }

    /// <summary>
    /// S is the shape index; Left says whether that shape's interior lies left of the ring's
    /// direction, true for counter-clockwise outer rings and clockwise holes.
    /// </summary>
    sealed record RingIn(List<double[]> Pts, int S, bool Left);
    /// <summary>
    /// T runs from 0 at the edge's A to 1 at its B.
    /// </summary>
    sealed record Cut(double T, double[] P);

    /// <summary>
    /// One input segment with its shape, side, box for the sweep, and the interior points where
    /// other edges cut it.
    /// </summary>
    sealed class Edge
    {
        internal readonly double[] A, B;
        internal readonly int S;
        internal readonly bool Left;
        internal readonly double MinX, MaxX, MinY, MaxY;
        internal readonly List<Cut> Cuts = [];
        internal Edge(double[] a, double[] b, int s, bool left)
        {
            A = a; B = b; S = s; Left = left;
            MinX = Math.Min(a[0], b[0]); MaxX = Math.Max(a[0], b[0]);
            MinY = Math.Min(a[1], b[1]); MaxY = Math.Max(a[1], b[1]);
        }
    }

    /// <summary>
    /// Sub-segment between consecutive cuts, carrying its edge's shape and side.
    /// </summary>
    sealed record Piece(double[] A, double[] B, int S, bool Left);

    static List<Piece> SplitEdges(List<RingIn> rings)
    {
        var edges = new List<Edge>();
        foreach (var (pts, s, left) in rings)
            for (var i = 1; i < pts.Count; i++)
            {
                var a = pts[i - 1]; var b = pts[i];
                // Zero-length edges are skipped, which also keeps Param from dividing by zero.
                if (a[0] != b[0] || a[1] != b[1]) edges.Add(new Edge(a, b, s, left));
            }
        // Sweep along x: edges sorted by left end, active holding those whose right end reaches
        // the current left end within 1e-9, with a y-overlap test screening pairs before Meet.
        var sorted = edges.OrderBy(e => e.MinX).ToList();
        var active = new List<Edge>();
        foreach (var e in sorted)
        {
            active = active.Where(o => o.MaxX >= e.MinX - 1e-9).ToList();
            foreach (var o in active)
            {
                if (o.MaxY < e.MinY - 1e-9 || o.MinY > e.MaxY + 1e-9) continue;
                Meet(e, o);
            }
            active.Add(e);
        }
        var pieces = new List<Piece>();
        foreach (var e in edges)
        {
            // Cuts sorted by T turn each edge into consecutive pieces; two cuts at one point make
            // a zero-length piece, which TraceRegion skips by key.
            var steps = new List<double[]> { e.A };
            steps.AddRange(e.Cuts.OrderBy(c => c.T).Select(c => c.P));
            steps.Add(e.B);
            for (var i = 1; i < steps.Count; i++) pieces.Add(new Piece(steps[i - 1], steps[i], e.S, e.Left));
        }
        return pieces;
    }
    /// <summary>
    /// Projection parameter of u on e: 0 at A, 1 at B.
    /// </summary>
    static double Param(Edge e, double[] u) => ((u[0] - e.A[0]) * (e.B[0] - e.A[0]) + (u[1] - e.A[1]) * (e.B[1] - e.A[1])) / (Math.Pow(e.B[0] - e.A[0], 2) + Math.Pow(e.B[1] - e.A[1], 2));
    static void CutAt(Edge e, double t, double[] at)
    {
        // Points at or within 1e-12 of an end add no cut, since the ends already bound the pieces.
        if (t > 1e-12 && t < 1 - 1e-12) e.Cuts.Add(new Cut(t, at));
    }

    static void Meet(Edge edgeA, Edge edgeB)
    {
        var rx = edgeA.B[0] - edgeA.A[0]; var ry = edgeA.B[1] - edgeA.A[1];
        var sx = edgeB.B[0] - edgeB.A[0]; var sy = edgeB.B[1] - edgeB.A[1];
        var qpx = edgeB.A[0] - edgeA.A[0]; var qpy = edgeB.A[1] - edgeA.A[1];
        var d = Cross2(rx, ry, sx, sy);
        var rM = Math.Sqrt(rx * rx + ry * ry); var sM = Math.Sqrt(sx * sx + sy * sy);
        // Non-parallel case; the threshold scales with both lengths, so it compares the sine of
        // the angle between the edges with 1e-12.
        if (Math.Abs(d) > 1e-12 * rM * sM)
        {
            // t places the crossing along edgeA as A + t·r, u along edgeB as its A + u·s.
            var t = Cross2(qpx, qpy, sx, sy) / d;
            var u = Cross2(qpx, qpy, rx, ry) / d;
            if (t < -1e-12 || t > 1 + 1e-12 || u < -1e-12 || u > 1 + 1e-12) return;
            double[] atP;
            // A crossing within tolerance of an endpoint takes that endpoint's own array, so both
            // edges get identical coordinates and VKey joins them.
            if (t <= 1e-12) atP = edgeA.A; else if (t >= 1 - 1e-12) atP = edgeA.B; else if (u <= 1e-12) atP = edgeB.A; else if (u >= 1 - 1e-12) atP = edgeB.B; else atP = [edgeA.A[0] + rx * t, edgeA.A[1] + ry * t];
            CutAt(edgeA, Param(edgeA, atP), atP);
            CutAt(edgeB, Param(edgeB, atP), atP);
            return;
        }
        // Parallel edges that are not collinear never meet; collinear ones are cut at each other's
        // endpoints, splitting overlaps into shared pieces.
        if (Math.Abs(Cross2(qpx, qpy, rx, ry)) > 1e-9 * rM * Math.Max(1, Math.Sqrt(qpx * qpx + qpy * qpy))) return;
        foreach (var p in new[] { edgeB.A, edgeB.B })
        {
            var t = Param(edgeA, p);
            CutAt(edgeA, t, p);
        }
        foreach (var p in new[] { edgeA.A, edgeA.B })
        {
            var t = Param(edgeB, p);
            CutAt(edgeB, t, p);
        }
    }

    static List<List<double[]>> TraceRegion(List<Shape> shapes, Func<Func<int, bool>, bool> isIn)
    {
        var rings = new List<RingIn>();
        for (var s = 0; s < shapes.Count; s++)
            for (var k = 0; k < shapes[s].Rings.Count; k++)
            {
                var g = PlanarRingArea(shapes[s].Rings[k]);
                // Outer rings are left-sided when counter-clockwise, holes when clockwise.
                rings.Add(new RingIn(shapes[s].Rings[k], s, k == 0 ? g > 0 : g < 0));
            }
        var vertices = new Dictionary<string, Vertex>(StringComparer.Ordinal);
        // Vertices are shared by rounded key, so pieces from different shapes ending at the same
        // point connect.
        Vertex VOf(double[] p)
        {
            var k = VKey(p);
            if (!vertices.TryGetValue(k, out var v)) { v = new Vertex(p, k); vertices[k] = v; }
            return v;
        }
        var entries = new List<Entry>();
        var byKey = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var piece in SplitEdges(rings))
        {
            var a = VOf(piece.A); var b = VOf(piece.B);
            if (ReferenceEquals(a, b)) continue;
            // Each undirected segment gets one Entry with endpoints in key order; coincident
            // pieces from several shapes, or overlapping edges of one shape, merge into it.
            var swap = string.CompareOrdinal(a.K, b.K) < 0;
            var key = swap ? a.K + "|" + b.K : b.K + "|" + a.K;
            if (!byKey.TryGetValue(key, out var en)) { en = new Entry(swap ? a : b, swap ? b : a); byKey[key] = en; entries.Add(en); }
            // On[s] says whether shape s lies left of the Entry's A→B direction; a piece running
            // B→A flips its flag.
            en.On[piece.S] = swap ? piece.Left : !piece.Left;
        }
        var kept = new List<Kept>();
        foreach (var en in entries)
        {
            // For shapes with no edge on this segment, both sides share the midpoint's membership.
            var mid = new[] { (en.A.P[0] + en.B.P[0]) / 2, (en.A.P[1] + en.B.P[1]) / 2 };
            var cache = new Dictionary<int, bool>();
            // sideIn(true) asks whether the left side is in shape k, sideIn(false) the right;
            // shapes bordering the segment use On, others a cached InShape test.
            Func<bool, Func<int, bool>> sideIn = side => k =>
            {
                if (en.On.TryGetValue(k, out var v)) return side ? v : !v;
                if (!cache.TryGetValue(k, out var c)) { c = InShape(mid, shapes[k]); cache[k] = c; }
                return c;
            };
            var fwd = isIn(sideIn(true));
            var rev = isIn(sideIn(false));
            // Equal membership on both sides means the segment is not on the result's boundary, as
            // with the shared edge of two touching shapes.
            if (fwd == rev) continue;
            // Kept edges are directed so the result lies on their left, which makes traced outer
            // rings counter-clockwise and holes clockwise.
            var kept1 = fwd ? new Kept(en.A, en.B) : new Kept(en.B, en.A);
            kept1.From.Out.Add(kept1);
            kept.Add(kept1);
        }
        // Walk the boundary: at each junction continue with the outgoing kept edge making the sharpest left turn.
        var rings2 = new List<List<double[]>>();
        foreach (var first in kept)
        {
            if (first.Used) continue;
            List<double[]> traced = [];
            Kept? cur = first;
            // guard caps one walk at a million steps.
            for (var guard = 0; cur != null && !cur.Used && guard++ < 1000000; )
            {
                cur.Used = true;
                traced.Add(cur.From.P);
                var at = cur.To;
                var dx = cur.To.P[0] - cur.From.P[0];
                var dy = cur.To.P[1] - cur.From.P[1];
                cur = null;
                double bestA = double.NegativeInfinity;
                foreach (var o in at.Out)
                {
                    // Used edges are skipped except the first, so the walk can see that it has
                    // closed.
                    if (o.Used && o != first) continue;
                    var ox = o.To.P[0] - at.P[0];
                    var oy = o.To.P[1] - at.P[1];
                    // Signed turn angle in (-π, π]: 0 straight on, positive turning left.
                    var a = Math.Atan2(Cross2(dx, dy, ox, oy), dx * ox + dy * oy);
                    if (a > bestA) { bestA = a; cur = o; }
                }
                // Reaching the first edge closes the ring; finding no unused outgoing edge ends
                // the walk as well.
                if (cur == first) break;
            }
            // Traces with at least three vertices are tidied and kept.
            if (traced.Count >= 3) rings2.Add(TidyRing(traced));
        }
        // Rings with fewer than three vertices or under 1e-6 m² of flat area are dropped.
        return rings2.Where(r => r.Count >= 3 && Math.Abs(PlanarRingArea(r)) > 1e-6).ToList();
    }

    static List<double[]> TidyRing(List<double[]> r)
    {
        var cur = new List<double[]>(r);
        var removed = true;
        while (removed && cur.Count > 3)
        {
            removed = false;
            for (var i = 0; i < cur.Count && cur.Count > 3; i++)
            {
                var prev = cur[(i + cur.Count - 1) % cur.Count];
                var now = cur[i];
                var next = cur[(i + 1) % cur.Count];
                var ax = now[0] - prev[0]; var ay = now[1] - prev[1];
                var bx = next[0] - now[0]; var by = next[1] - now[1];
                var m = Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by);
                // A vertex is dropped when it coincides with a neighbour (m = 0) or continues
                // straight in the same direction; where the path doubles back (dot product ≤ 0) it
                // stays. Passes repeat until none removes anything or three vertices remain.
                if (m == 0 || (Math.Abs(Cross2(ax, ay, bx, by)) <= 1e-12 * m && ax * bx + ay * by > 0))
                {
                    cur.RemoveAt(i); i--; removed = true;
                }
            }
        }
        return cur;
    }

    /// <summary>
    /// Out lists the kept edges leaving this vertex; Used marks kept edges already traced; On maps
    /// a shape index to whether it lies left of A→B.
    /// </summary>
    sealed class Vertex(double[] p, string k) { internal readonly double[] P = p; internal readonly string K = k; internal readonly List<Kept> Out = []; }
    sealed class Kept(Vertex from, Vertex to) { internal readonly Vertex From = from, To = to; internal bool Used; }
    sealed class Entry(Vertex a, Vertex b) { internal readonly Vertex A = a, B = b; internal readonly Dictionary<int, bool> On = []; }

    static List<List<List<double[]>>> Assemble(List<List<double[]>> rings)
    {
        List<AreaRing> outers = [], inners = [];
        foreach (var r in rings)
        {
            // Traced outer rings have positive signed area and holes negative, so the sign sorts
            // them.
            var g = PlanarRingArea(r);
            (g > 0 ? outers : inners).Add(new AreaRing(r, Math.Abs(g)));
        }
        var polys = outers.Select(o => new Poly(o)).ToList();
        foreach (var h in inners)
        {
            var t = h.R[0];
            var u = h.R[1];
            var dx = u[0] - t[0]; var dy = u[1] - t[1];
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len == 0) len = 1;
            var nudge = Math.Max(1e-7, Math.Min(1e-3, len * 0.01));
            // probe sits just left of the hole's first edge, on the filled side, so it lies inside
            // the outer ring around the hole; nudge is 1% of the edge, kept within 1e-7 to 1e-3 m.
            // Edge (0,0)→(10,0) gives probe (5, 0.001).
            var probe = new[] { (t[0] + u[0]) / 2 - dy / len * nudge, (t[1] + u[1]) / 2 + dx / len * nudge };
            Poly? host = null;
            // The smallest outer containing the probe hosts the hole, so an island inside another
            // island's hole picks the innermost; a hole with no host is dropped.
            foreach (var o in polys) if (InRing(probe, o.Outer.R) && (host == null || o.Outer.A < host.Outer.A)) host = o;
            host?.Holes.Add(h.R);
        }
        return polys.Select(pg => (new[] { pg.Outer.R }.Concat(pg.Holes)).ToList()).ToList();
    }
    sealed class AreaRing(List<double[]> r, double a) { internal readonly List<double[]> R = r; internal readonly double A = a; }
    sealed class Poly(AreaRing outer) { internal readonly AreaRing Outer = outer; internal readonly List<List<double[]>> Holes = []; }

    /// <summary>Rounds to ten decimals and returns 0 instead of -0.</summary>
    static double Round10(double v) { var r = JsRound(v * 1e10) / 1e10; return r != 0 ? r : 0; }

    static JsonObject? ToGeometry(List<List<List<double[]>>> polys, Flat P)
    {
        // Null when no ring survived, as with an erosion wider than the shape.
        if (polys.Count == 0) return null;
        var geoPolys = polys.Select(rings => rings.Select(r =>
        {
            // Traced rings are open; each is unprojected, rounded to 1e-10 degrees, and closed by
            // a cloned first position.
            var ll = r.Select(c => { var t = P.From(c); return new[] { Round10(t[0]), Round10(t[1]) }; }).ToList();
            ll.Add((double[])ll[0].Clone());
            return ll;
        }).ToList()).ToList();
        // One polygon becomes a Polygon, several a MultiPolygon.
        return geoPolys.Count == 1
            ? PolygonJson(geoPolys[0])
            : new JsonObject { ["type"] = "MultiPolygon", ["coordinates"] = new JsonArray(geoPolys.Select(p => (JsonNode?)RingsJson(p)).ToArray()) };
    }

    static List<double[]> Stadium(double[] a, double[] b, double r, int steps)
    {
        var ang = Math.Atan2(b[1] - a[1], b[0] - a[0]);
        List<double[]> ring = [];
        void Arc(double[] c, double from)
        {
            for (var i = 0; i <= steps; i++)
            {
                var t = from + Math.PI * i / steps;
                ring.Add([c[0] + r * Math.Cos(t), c[1] + r * Math.Sin(t)]);
            }
        }
        // Half-circle around b from the right of the direction round to the left, then around a
        // from left back to right: a counter-clockwise ring of 2(steps + 1) points plus a closing
        // copy.
        Arc(b, ang - Math.PI / 2);
        Arc(a, ang + Math.PI / 2);
        ring.Add((double[])ring[0].Clone());
        return ring;
    }

    static List<double[]> FlatCircle(double[] c, double r, int steps)
    {
        List<double[]> ring = [];
        // Counter-clockwise ring of steps points from angle 0 (east), closed by a copy of the
        // first.
        for (var i = 0; i < steps; i++)
        {
            var t = 2 * Math.PI * i / steps;
            ring.Add([c[0] + r * Math.Cos(t), c[1] + r * Math.Sin(t)]);
        }
        ring.Add((double[])ring[0].Clone());
        return ring;
    }

    static bool[] Dp(List<double[]> pts, double tol)
    {
        var keep = new bool[pts.Count];
        // Both ends are always kept; callers pass at least two points.
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int, int)>();
        stack.Push((0, pts.Count - 1));
        while (stack.Count > 0)
        {
            var (i, j) = stack.Pop();
            var a = pts[i]; var b = pts[j];
            // farD starts at tol, so only a point strictly farther than the tolerance splits a
            // range; a range without one keeps just its ends.
            var far = -1; var farD = tol;
            for (var k = i + 1; k < j; k++)
            {
                var c = pts[k];
                var dx = b[0] - a[0]; var dy = b[1] - a[1];
                var len = dx * dx + dy * dy;
                // Distance is to the segment, not the infinite line: t is clamped, and a
                // zero-length chord measures to its end. Example: chord (0,0)-(10,0) and point
                // (5,3) give t = 0.5 and d = 3, kept when tol is 1.
                var t = len != 0 ? Math.Max(0, Math.Min(1, ((c[0] - a[0]) * dx + (c[1] - a[1]) * dy) / len)) : 0;
                var px = a[0] + t * dx - c[0]; var py = a[1] + t * dy - c[1];
                var d = Math.Sqrt(px * px + py * py);
                if (d > farD) { farD = d; far = k; }
            }
            if (far >= 0)
            {
                keep[far] = true;
                // An explicit stack of index ranges replaces recursion, so long lines don't deepen
                // the call stack.
                stack.Push((i, far));
                stack.Push((far, j));
            }
        }
        return keep;
    }

    static bool SegmentsMeet(double[] a, double[] b, double[] c, double[] d)
    {
        int O(double[] p, double[] q, double[] r)
        {
            // Values within 1e-18 of zero count as collinear.
            var v = (q[1] - p[1]) * (r[0] - q[0]) - (q[0] - p[0]) * (r[1] - q[1]);
            if (Math.Abs(v) < 1e-18) return 0;
            return v > 0 ? 1 : 2; // 1 = clockwise, 2 = counterclockwise
        }
        // Only checks that q lies in the box of p and r; it is used after collinearity is known.
        bool On(double[] p, double[] q, double[] r) =>
            q[0] <= Math.Max(p[0], r[0]) && q[0] >= Math.Min(p[0], r[0]) && q[1] <= Math.Max(p[1], r[1]) && q[1] >= Math.Min(p[1], r[1]);
        var o1 = O(a, b, c); var o2 = O(a, b, d); var o3 = O(c, d, a); var o4 = O(c, d, b);
        // A proper crossing; the later tests catch touching and collinear overlap, so a shared
        // endpoint counts as meeting.
        if (o1 != o2 && o3 != o4) return true;
        if (o1 == 0 && On(a, c, b)) return true;
        if (o2 == 0 && On(a, d, b)) return true;
        if (o3 == 0 && On(c, a, d)) return true;
        return o4 == 0 && On(c, b, d);
    }

    /// <summary>
    /// Closed means the last position joins the first, making the first and last edges neighbours.
    /// </summary>
    sealed record Chain(List<double[]> Pts, bool Closed);
    sealed class SweepEdge
    {
        internal readonly int C, I, N;
        internal readonly bool Closed;
        internal readonly double[] A, B;
        internal readonly double MinX, MaxX;
        internal SweepEdge(int c, int i, int n, bool closed, double[] a, double[] b)
        {
            C = c; I = i; N = n; Closed = closed; A = a; B = b;
            MinX = Math.Min(a[0], b[0]); MaxX = Math.Max(a[0], b[0]);
        }
    }
    static bool Check(List<Chain> chains)
    {
        var edges = new List<SweepEdge>();
        for (var c = 0; c < chains.Count; c++)
        {
            var given = chains[c].Pts;
            // A position repeated in a row is dropped, so no edge has zero length and the edges on
            // either side of it stay neighbours.
            var pts = given.Where((p, i) => i == 0 || p[0] != given[i - 1][0] || p[1] != given[i - 1][1]).ToList();
            var last = pts.Count - 1;
            for (var i = 0; i < last; i++)
                edges.Add(new SweepEdge(c, i, last, chains[c].Closed, pts[i], pts[i + 1]));
        }
        edges = edges.OrderBy(e => e.MinX).ToList();
        var active = new List<SweepEdge>();
        foreach (var e in edges)
        {
            // Pruning is by x only; every remaining pair goes to SegmentsMeet.
            active = active.Where(o => o.MaxX >= e.MinX).ToList();
            foreach (var o in active)
            {
                if (o.C == e.C)
                {
                    var d = Math.Abs(o.I - e.I);
                    // Consecutive edges of a chain always share a point, so they are skipped; in a
                    // closed chain, edges 0 and N-1 are neighbours too. Non-adjacent edges that
                    // touch still count.
                    if (d == 1 || (e.Closed && d == e.N - 1)) continue;
                }
                if (SegmentsMeet(e.A, e.B, o.A, o.B)) return true;
            }
            active.Add(e);
        }
        return false;
    }

    static JsonArray PositionJson(double[] c) => new() { c[0], c[1] };
    static JsonArray RingsJson(List<List<double[]>> rings) => new(rings.Select(r => (JsonNode?)new JsonArray(r.Select(p => (JsonNode?)PositionJson(p)).ToArray())).ToArray());
    /// <summary>
    /// Rings are written as given; callers close them beforehand.
    /// </summary>
    static JsonObject PolygonJson(List<List<double[]>> rings) => new() { ["type"] = "Polygon", ["coordinates"] = RingsJson(rings) };
}
