/*
 * Keeps per-user settings as one JSON object, read lazily from settings.json in SupportDir and
 * cached in memory. Get, Set, Has and Remove all lock Gate around the cache. Set and Remove write
 * the whole object back and then raise Changed after the lock is released, so handlers run without
 * holding it. Reload drops the cache so that the next access rereads the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OsmanlicaKlavye.Core;

/// <summary>
/// Per-user settings, kept as a JSON file in %LOCALAPPDATA%.
/// </summary>
public static class Settings
{
    public static string SupportDir
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Osmanlıca Klavye");
            // CreateDirectory does nothing when the folder exists, so every read of this property
            // makes sure the folder is there.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Computed once when the type is first used, which also creates the folder at that point.
    /// </summary>
    private static readonly string FilePath = Path.Combine(SupportDir, "settings.json");
    private static readonly object Gate = new();
    private static JsonObject? data;

    /// <summary>Raised with the key that just changed.</summary>
    public static event Action<string>? Changed;

    private static JsonObject Data
    {
        get
        {
            if (data != null) return data;
            // A missing, unparsable or non-object file leaves data null, so the next line starts
            // from an empty object that replaces the file at the next Save.
            try { data = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject; } catch { /* fresh */ }
            return data ?? (data = []);
        }
    }

    public static T? Get<T>(string key, T? fallback)
    {
        lock (Gate)
        {
            if (!Data.TryGetPropertyValue(key, out var node) || node == null) return fallback;
            // A stored JSON null, or a value that fails to convert to T, yields the fallback.
            try { return node.Deserialize<T>() ?? fallback; }
            catch { return fallback; }
        }
    }

    public static void Set<T>(string key, T? value)
    {
        lock (Gate)
        {
            // Nothing is written, and nobody is notified, when the value is unchanged.
            var node = JsonSerializer.SerializeToNode(value);
            if (JsonNode.DeepEquals(Data[key], node)) return;
            Data[key] = node;
            Save();
        }
        Changed?.Invoke(key);
    }

    public static bool Has(string key) { lock (Gate) return Data.ContainsKey(key); }

    public static bool GetBool(string key, bool fallback = false) => Get<bool>(key, fallback);
    public static string? GetString(string key) => Get<string>(key, null);

    public static void Remove(string key)
    {
        lock (Gate) { if (!Data.Remove(key)) return; Save(); }
        Changed?.Invoke(key);
    }

    public static void Reload() { lock (Gate) data = null; }

    private static void Save()
    {
        // Writing to a temporary file and then moving it over the real one means an interrupted
        // write leaves the previous settings intact.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
