using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dratarel.SMap;

/// <summary>
/// Resolution of the identity of the running app. It is sent as <c>X-SMap-App</c>
/// in the form <c>windows:&lt;id&gt;</c>.
/// </summary>
public static class SMapAppIdentity
{
    public const string AppHeader = "X-SMap-App";
    public const string KeyHeader = "X-SMap-Key";

    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// The identity of this process, resolved once and cached. It is the package family
    /// name on Windows; it falls back to the entry assembly's product or name elsewhere
    /// and outside a package.
    /// </summary>
    public static string Id { get { return CurrentId.Value; } }

    /// <summary>The default headers for the identity of this process.</summary>
    public static IReadOnlyDictionary<string, string> Current { get { return Headers(Id); } }

    /// <summary>The default headers for an identity — empty when there's none.</summary>
    public static IReadOnlyDictionary<string, string> Headers(string id)
    {
        // Case-insensitive keys match how HTTP treats header names.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(id)) headers[AppHeader] = "windows:" + id;
        return headers;
    }

    /// <summary>
    /// Resolved once per process, on first use of Id.
    /// </summary>
    private static readonly Lazy<string> CurrentId =
        new Lazy<string>(() => Resolve(PackageFamilyName(), Assembly.GetEntryAssembly()));

    /// <summary>The package family name if present, else the entry assembly's product
    /// or name, else null.</summary>
    public static string Resolve(string packageFamilyName, Assembly entryAssembly)
    {
        string name = Clean(packageFamilyName);
        if (name == null && entryAssembly != null)
        {
            // The product attribute is preferred over the assembly name; each is cleaned, so a
            // blank or non-ASCII product falls back to the name.
            name = Clean(entryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product)
                ?? Clean(entryAssembly.GetName().Name);
        }
        return name;
    }

    internal static string Clean(string value)
    {
        string trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // Only printable ASCII is kept, so the value can go into a header as is; otherwise the
        // next fallback is tried.
        if (trimmed.Any(c => c < 0x20 || c > 0x7e)) return null;
        return trimmed.ToLowerInvariant();
    }

    /// <summary>The calling process's package family name, or null outside a package.</summary>
    public static string PackageFamilyName()
    {
        // The API exists only from Windows 8 (6.2) on; older systems and other platforms count as
        // unpackaged.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2)) return null;
        try
        {
            uint length = 0;
            // The first call passes no buffer, so it only reports the needed length, counting the
            // terminating null; any other result means no package.
            if (GetCurrentPackageFamilyName(ref length, null) != ErrorInsufficientBuffer || length == 0)
                return null;
            var buffer = new char[length];
            if (GetCurrentPackageFamilyName(ref length, buffer) != 0) return null;
            // The returned length counts the terminating null, so one char is dropped; for a
            // 20-char name, length is 21.
            return new string(buffer, 0, (int)Math.Max(0U, length - 1));
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(
        ref uint packageFamilyNameLength, [Out] char[] packageFamilyName);
}
