namespace Dratarel.SMap;

/// <summary>
/// 3D MODEL — ONLY android+alphamap implement it (a 3D API);
/// CANCELED on native+custom (3D orbit camera — "getting away from the 2D geometric").
/// Skipping line specs (matches iOS/desktop's "not yet"): side pieces like 3D-visible / light /
/// animation-speed / orientation / candidate-mode / rotate transition are canceled as well.
/// </summary>
public sealed record SMapModelOptions(string Model)
{
    /// <summary>Scale.</summary>
    public SMapFeatureValue<double>? Size { get; init; }

    /// <summary>Bearing direction.</summary>
    public SMapFeatureValue<double>? Heading { get; init; }

    /// <summary>Height (meters).</summary>
    public SMapFeatureValue<double>? Altitude { get; init; }

    /// <summary>Rotation [x,y,z] (corrects the GLB's Z-up parsing to Y-up: android rotation-x 90).</summary>
    public IReadOnlyList<double>? Rotate { get; init; } = [90.0, 0.0, 180.0];

    /// <summary>Property key to use as the feature id.</summary>
    public string? IdProperty { get; init; }

    /// <summary>Minimum zoom at which the model is visible.</summary>
    public double? MinZoom { get; init; }

    /// <summary>Dye color (material color).</summary>
    public SMapFeatureValue<string>? Color { get; init; }
}
