namespace Dratarel.SMap;

/// <summary>
/// Light is first with value 0, so a default SMapStyle is Light.
/// </summary>
public enum SMapStyle
{
    Light,

    White,

    Grayscale,

    Dark,

    Black,
}
