/*
 * Two values: None is 0 and Public is 1.
 */
namespace Dratarel.SMap;

public enum SMapIndoorMode
{
    None,
    Public,
}
