/*
 * Reads the assembly version once, in the static constructor, and exposes it as major.minor.build
 * with the revision dropped.
 */
namespace Dratarel.SMap;

/// <summary>The library's version as <c>major.minor.build</c>.</summary>
public static class SMapVersion
{
    public static string Current { get; }

    static SMapVersion()
    {
        Version v = typeof(SMapVersion).Assembly.GetName().Version;
        Current = v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.6.29";
    }
}
