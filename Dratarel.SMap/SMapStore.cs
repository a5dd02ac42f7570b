/*
 * Provides two key-value stores for string settings: one kept only in a dictionary, and one backed
 * by a JSON object file. Both lock a private object around each call, and in both a null value
 * deletes the key. The file store reads the file on first access and then serves every read from
 * its cached dictionary, so later changes made to the file by anything else go unseen. Each Set
 * rewrites the whole file, and Default shares one file store per process at DefaultPath.
 */
using System.Text.Json;

namespace Dratarel.SMap;

/// <summary>A mutable in-memory store — the right behaviour for tests and for hosts with their own persistence.</summary>
public sealed class SMapMemoryStore : ISMapKeyValueStore
{
    private readonly object gate = new();
    private readonly Dictionary<string, string> values = new();

    public string Get(string key)
    {
        lock (gate)
        {
            return values.TryGetValue(key, out string v) ? v : null;
        }
    }

    public void Set(string key, string value)
    {
        lock (gate)
        {
            // Null means delete, so a later Get returns null, the same as for a key that was never
            // set.
            if (value == null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }
        }
    }
}

/// <summary>
/// Settings kept in a JSON file, so they survive a restart of the host.
/// One process owns one file: concurrent writers would clobber each other.
/// </summary>
public sealed class SMapFileStore : ISMapKeyValueStore
{
    private static readonly Lazy<SMapFileStore> DefaultStore =
        new(() => new SMapFileStore(DefaultPath));

    private readonly object gate = new();
    /// <summary>
    /// Null until the first Load, then the single cached copy that Set changes and writes out.
    /// </summary>
    private Dictionary<string, string> values;

    public static SMapFileStore Default => DefaultStore.Value;

    /// <summary>Where the default store lives: under <c>LocalApplicationData</c>.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Dratarel", "SMap", "store.json");

    public string FilePath { get; }

    public SMapFileStore(string filePath) => FilePath = filePath;

    public string Get(string key)
    {
        lock (gate)
        {
            return Load().TryGetValue(key, out string v) ? v : null;
        }
    }

    public void Set(string key, string value)
    {
        lock (gate)
        {
            // The cache is changed before the write, so a failed save still leaves Get returning
            // the new value for the life of this instance.
            Dictionary<string, string> all = Load();
            if (value == null)
            {
                all.Remove(key);
            }
            else
            {
                all[key] = value;
            }

            try
            {
                // A bare file name has an empty directory part, so no folder is created and the
                // path resolves against the current directory.
                string directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // A fresh GUID in each temporary name keeps two saves from ever sharing one temp
                // file.
                string tmp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(all));
                // Written aside and moved over, so a failed save leaves the previous file whole.
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The settings are best-effort by design — a full or read-only disk must not fail the map.
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        if (values != null)
        {
            return values;
        }

        try
        {
            // A file holding JSON null becomes an empty dictionary; malformed text or a non-string
            // value throws JsonException, which the catch below handles.
            values = File.Exists(FilePath)
                         ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                         : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            values = new(); // unreadable is the same as absent
        }

        return values;
    }
}
