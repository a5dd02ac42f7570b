namespace Dratarel.SMap;

/// <summary>
/// Map is first with implicit value 0, so it is the default alignment.
/// </summary>
public enum SMapRotationAlignment
{
    Map,

    Viewport,
}
