namespace Dratarel.SMap;

/// <summary>
/// None and Toolbar follow the four corners, so the corner values stay 0 to 3.
/// </summary>
public enum SMapToolPosition
{
    TopLeft,

    TopRight,

    BottomLeft,

    BottomRight,

    None,

    Toolbar
}
