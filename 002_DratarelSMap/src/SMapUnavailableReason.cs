/*
 * Three reasons the map stopped working, numbered 0 to 2.
 */
namespace Dratarel.SMap;

/// <summary>Why the map is no longer usable.</summary>
public enum SMapUnavailableReason
{
    Forbidden,
    Unreachable,
    Unsupported,
}
