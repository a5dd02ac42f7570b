namespace Dratarel.SMap;

/// <summary>
/// A number the way a layer carries it: a fixed value every feature takes, or a
/// per-feature instruction read from the data. At most one of the two.
/// </summary>
public readonly record struct SMapValue
{
    /// <summary>A value every feature takes.</summary>
    public double? Number { get; }

    /// <summary>A property of each feature the value is read from.</summary>
    public string? Property { get; }

    /// <summary>
    /// Private so that only Of and FromProperty create values, each setting one field; a default
    /// struct has neither field set.
    /// </summary>
    private SMapValue(double? number, string? property)
    {
        Number = number;
        Property = property;
    }

    /// <summary>A fixed value.</summary>
    public static SMapValue Of(double number) => new(number, null);

    /// <summary>Read from a property of each feature.</summary>
    public static SMapValue FromProperty(string name) => new(null, name);

    /// <summary>
    /// These conversions let a layer write 3 for a fixed value or "size" for a per-feature property
    /// wherever an SMapValue is expected.
    /// </summary>
    public static implicit operator SMapValue(double number) => Of(number);
    public static implicit operator SMapValue(string property) => FromProperty(property);
}

/// <summary>
/// How features gather when there are too many to draw as points — a policy, not a
/// switch. Named <c>SMapCluster</c> to stay apart from <see cref="SMapClusterInfo"/>,
/// which an app's <see cref="SMapCluster.OnTap"/> receives about a gathered group.
/// </summary>
public sealed record SMapCluster
{
    private readonly double radius;
    private readonly double maxZoom;
    private readonly SMapClusterRing ring;
    private readonly bool zoomOnTap;
    /// <summary>
    /// Backing fields are declared explicitly so the constructor can set defaults while the
    /// properties stay init-only.
    /// </summary>
    private readonly System.Action<SMapClusterInfo>? onTap;

    /// <summary>Gathering distance.</summary>
    public double Radius
    {
        get => radius;
        init => radius = value;
    }

    /// <summary>Zoom at which a gathered group is single points again.</summary>
    public double MaxZoom
    {
        get => maxZoom;
        init => maxZoom = value;
    }

    /// <summary>The count ring that marks a gathered group.</summary>
    public SMapClusterRing Ring
    {
        get => ring;
        init => ring = value;
    }

    /// <summary>Zoom in one step when a gathered group is tapped.</summary>
    public bool ZoomOnTap
    {
        get => zoomOnTap;
        init => zoomOnTap = value;
    }

    /// <summary>Replaces the built-in tap behaviour with your own (takes priority over <see cref="ZoomOnTap"/>).</summary>
    public System.Action<SMapClusterInfo>? OnTap
    {
        get => onTap;
        init => onTap = value;
    }

    /// <summary>
    /// Defaults are a radius of 50, single points again from zoom 14, and a zoom step on tap; an
    /// init-only setter replaces any one of them.
    /// </summary>
    public SMapCluster()
    {
        radius = 50;
        maxZoom = 14;
        zoomOnTap = true;
    }
}
