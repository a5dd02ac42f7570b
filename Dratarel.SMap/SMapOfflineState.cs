/*
 * Two offline states: Ready is 0 and Expired is 1.
 */
namespace Dratarel.SMap;

public enum SMapOfflineState
{
    Ready,
    Expired,
}
