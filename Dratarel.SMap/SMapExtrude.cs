namespace Dratarel.SMap;

// =====================================================================
// 3D building extrusion.
// =====================================================================
/// <summary>Building extrusion.</summary>
public sealed record SMapExtrude
{
    /// <summary>Height in meters (3D prism height). Accepts a raw number. Default 20.</summary>
    public SMapValue Height { get; init; } = 20.0;

    /// <summary>Base elevation in meters. Accepts a raw number. Default 0.</summary>
    public SMapValue Base { get; init; } = 0.0;
}
