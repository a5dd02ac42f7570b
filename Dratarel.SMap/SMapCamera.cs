namespace Dratarel.SMap;

/// <summary>The coordinates in the screen coordinate system inside the map container (logical units).</summary>
/// <param name="X">The distance in logical units from the left edge of the map.</param>
/// <param name="Y">The distance in logical units from the top edge of the map.</param>
public readonly record struct SMapPixel(double X, double Y);

/// <summary>A geographic bounding box (WGS84 degrees).</summary>
/// <param name="West">The minimum longitude.</param>
/// <param name="South">The minimum latitude.</param>
/// <param name="East">The maximum longitude.</param>
/// <param name="North">The maximum latitude.</param>
public sealed record SMapBounds(double West, double South, double East, double North);

/// <summary>The camera placement (center / zoom / bearing / pitch).</summary>
/// <param name="Center">The map center longitude/latitude.</param>
/// <param name="Zoom">The zoom level.</param>
/// <param name="Bearing">The map rotation in degrees clockwise.</param>
/// <param name="Pitch">The tilt in degrees from directly overhead.</param>
public sealed record SMapCamera(SMapLatLng Center, double Zoom, double Bearing, double Pitch);

/// <summary>The camera parameters to apply. Unspecified items are unchanged.</summary>
public sealed record SMapCameraOptions
{
    /// <summary>
    /// Null means leave this value as it is; it cannot mean clear it.
    /// </summary>
    public SMapLatLng? Center { get; init; }
    public double? Zoom { get; init; }
    public double? Bearing { get; init; }
    public double? Pitch { get; init; }
}
