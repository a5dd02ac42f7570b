namespace Dratarel.SMap;

/// <summary>Camera padding in pixels (top, bottom, left, right).</summary>
public sealed record SMapPadding(double Top, double Bottom, double Left, double Right)
{
    /// <summary>
    /// Applies the same pixel count to all four sides, so All(20) gives 20 top, bottom, left and
    /// right.
    /// </summary>
    public static SMapPadding All(double pixels) => new(pixels, pixels, pixels, pixels);
}

/// <summary>Options for fitting the camera to bounds. Defaults: zero padding, maxZoom 15.</summary>
public sealed record SMapFitOptions
{
    /// <summary>
    /// A fresh zero-padding record per options instance; the fit uses no margin unless one is set.
    /// </summary>
    public SMapPadding Padding { get; init; } = new(0, 0, 0, 0);
    public double MaxZoom { get; init; } = 15d;
    public double? Pitch { get; init; }
    public double? Bearing { get; init; }
    public TimeSpan? Duration { get; init; }
}
