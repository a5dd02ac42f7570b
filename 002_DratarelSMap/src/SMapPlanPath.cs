/*
 * Two path values: Fast is 0 and Standard is 1.
 */
namespace Dratarel.SMap;

public enum SMapPlanPath
{
    Fast,
    Standard,
}
