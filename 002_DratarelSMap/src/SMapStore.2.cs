using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Dratarel.SMap;

/// <summary>An in-memory store, nothing persisted.</summary>
public sealed class SMapMemoryStore : ISMapKeyValueStore
{
    readonly object gate = new();
    readonly Dictionary<string, string> values = [];

    public string? Get(string key)
    {
        lock (gate) { return values.TryGetValue(key, out string? value) ? value : null; }
    }

    public void Set(string key, string? value)
    {
        lock (gate)
        {
            if (value is null) values.Remove(key);
            else values[key] = value;
        }
    }
}

/// <summary>
/// A JSON-file store (a JSON object of strings, written through a temporary file). A failed
/// write is ignored and the value lives in memory. The default file is store.json under the
/// local application data folder.
/// </summary>
public sealed class SMapFileStore : ISMapKeyValueStore
{
    /// <summary>
    /// One shared instance for the default path, so all callers see the same in-memory map and the
    /// same lock.
    /// </summary>
    static readonly Lazy<SMapFileStore> DefaultStore = new(() => new SMapFileStore(DefaultPath));

    public static SMapFileStore Default => DefaultStore.Value;

    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Dratarel", "SMap", "store.json");

    readonly object gate = new();
    Dictionary<string, string>? values;

    public SMapFileStore(string filePath) { FilePath = filePath; }

    public string FilePath { get; }

    public string? Get(string key) { lock (gate) { return Load().TryGetValue(key, out string? value) ? value : null; } }

    public void Set(string key, string? value)
    {
        lock (gate)
        {
            var map = Load();
            if (value is null) map.Remove(key); else map[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Writing to a unique temporary file and then moving it over the target means a
                // failed write never leaves a half-written store.
                string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(map));
                File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    Dictionary<string, string> Load()
    {
        // The file is read once; after that, the in-memory map is the source of truth, and outside
        // edits to the file are not seen.
        if (values is not null) return values;
        try
        {
            values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { values = []; }
        return values;
    }
}
