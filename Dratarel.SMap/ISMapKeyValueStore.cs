/*
 * A contract for reading and writing string values by string key.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>A small string store provided by a custom app host.</summary>
public interface ISMapKeyValueStore
{
    /// <summary>Returns a stored value, or <c>null</c> when <paramref name="key"/> is absent.</summary>
    string? Get(string key);

    /// <summary>Creates or replaces a stored value.</summary>
    void Set(string key, string value);
}
