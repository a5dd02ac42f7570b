namespace Dratarel.SMap;

/// <summary>
/// Forbidden is value 0, which an unset field of this type also holds.
/// </summary>
public enum SMapUnavailableReason
{
    Forbidden,

    Unreachable,

    Unsupported,
}
