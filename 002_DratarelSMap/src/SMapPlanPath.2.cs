namespace Dratarel.SMap;

/// <summary>
/// Fast is 0, so an unset SMapPlanPath means Fast, not Standard.
/// </summary>
public enum SMapPlanPath
{
    Fast,

    Standard,
}
