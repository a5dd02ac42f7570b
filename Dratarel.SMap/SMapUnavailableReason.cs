/*
 * Three reasons the map stopped working, numbered 0 to 2.
 */
namespace Dratarel.SMap;

/// <summary>Why the map is no longer usable.</summary>
/// <remarks>
/// Forbidden is value 0, which an unset field of this type also holds.
/// </remarks>
public enum SMapUnavailableReason
{
    Forbidden,
    Unreachable,
    Unsupported,
}
