/*
 * Two path values: Fast is 0 and Standard is 1.
 */
namespace Dratarel.SMap;

/// <remarks>
/// Fast is 0, so an unset SMapPlanPath means Fast, not Standard.
/// </remarks>
public enum SMapPlanPath
{
    Fast,
    Standard,
}
