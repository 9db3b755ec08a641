/*
 * Holds string settings in memory, read once from a JSON file at construction, and rewrites the
 * whole file after each change; one lock guards both reads and writes.
 */
using System.Text.Json;

namespace Pelratix.Client.Preferences;

/// <summary>
/// Settings kept in one JSON file in the device's data folder, written whenever one changes.
/// </summary>
public sealed class FileSettings(string path) : ISettings
{
    private readonly Lock _writing = new();
    /// <summary>
    /// No file, or a file holding JSON null, starts with no settings.
    /// </summary>
    private readonly Dictionary<string, string> _values =
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    public string? Get(string key)
    {
        lock (_writing) return _values.GetValueOrDefault(key);
    }

    public void Set(string key, string? value)
    {
        lock (_writing)
        {
            // Setting null removes the key, so Get then returns null for it.
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            Save();
        }
    }

    public void Clear()
    {
        lock (_writing)
        {
            _values.Clear();
            Save();
        }
    }

    private void Save()
    {
        // The folder is created before each write, so a first save works even when it does not
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(_values));
    }
}
