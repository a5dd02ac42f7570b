namespace Dratarel.SMap;

/// <summary>
/// Values are implicit from 0, and reordering changes any stored number.
/// </summary>
public enum SMapToolKind
{
    Compass,

    Zoom,

    Scale,

    Locate,
}
