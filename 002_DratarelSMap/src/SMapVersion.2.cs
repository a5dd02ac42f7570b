using System;
using System.Net.Http;

namespace Dratarel.SMap;

/// <summary>The version of this package, derived from the assembly version.</summary>
public static class SMapVersion
{
    /// <summary>The bare semantic version, e.g. "1.5.2".</summary>
    public static string Current { get; } = typeof(SMapVersion).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "1.5.12";
}
