/*
 * Three values, Auto, Keep and Hide, numbered 0 to 2 in order.
 */
namespace Dratarel.SMap;

public enum SMapIndoorBasemap
{
    Auto,
    Keep,
    Hide,
}
