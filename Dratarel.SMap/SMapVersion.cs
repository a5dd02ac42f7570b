/*
 * Reads the assembly version once, in the static constructor, and exposes it as major.minor.build
 * with the revision dropped.
 */
namespace Dratarel.SMap;

/// <summary>The library's version as <c>major.minor.build</c>.</summary>
/// <remarks>The version of this package, derived from the assembly version.</remarks>
public static class SMapVersion
{
    /// <summary>The bare semantic version, e.g. "1.5.2".</summary>
    public static string Current { get; }

    static SMapVersion()
    {
        Version v = typeof(SMapVersion).Assembly.GetName().Version;
        Current = v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.6.29";
    }
}
