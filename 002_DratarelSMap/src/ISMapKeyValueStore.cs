/*
 * A contract for reading and writing string values by string key.
 */
namespace Dratarel.SMap;

/// <summary>Small string key/value storage.</summary>
public interface ISMapKeyValueStore
{
    string Get(string key);
    void Set(string key, string value);
}
