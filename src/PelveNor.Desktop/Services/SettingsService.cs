using System.Text.Json;

namespace PelveNor.Desktop.Services;

/// <summary>
/// Flat key/value settings kept as JSON in %APPDATA%/PelveNor/settings.json. Keys are plain
/// strings (dots are part of the name, e.g. "BrowserExtension.Token"). Every member takes one
/// lock: the local API and tagging threads read settings while the UI thread writes them.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _lock = new();
    private readonly string _filePath;
    private Dictionary<string, JsonElement> _values = new(StringComparer.Ordinal);

    public SettingsService()
    {
        _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelveNor", "settings.json");
    }

    /// <summary>
    /// Reads the file. A missing or unreadable file leaves the settings empty, so every Get
    /// returns its default and the next Save writes a fresh file.
    /// </summary>
    public void Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_filePath)) return;
                var json = File.ReadAllText(_filePath);
                _values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)
                          ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            }
        }
    }

    /// <summary>
    /// The stored value, or <paramref name="defaultValue"/> when the key is absent or its stored
    /// value does not convert to T (e.g. a hand-edited file with text where a number belongs).
    /// </summary>
    public T Get<T>(string key, T defaultValue)
    {
        lock (_lock)
        {
            if (!_values.TryGetValue(key, out var element) || element.ValueKind == JsonValueKind.Null)
                return defaultValue;
            try
            {
                var value = element.Deserialize<T>();
                return value ?? defaultValue;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
            {
                return defaultValue;
            }
        }
    }

    /// <summary>Changes the value in memory; Save writes it.</summary>
    public void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            _values[key] = JsonSerializer.SerializeToElement(value);
        }
    }

    /// <summary>
    /// Writes all settings. The text goes to a temporary file that then replaces the old one, so a
    /// crash mid-write cannot leave a half-written settings file. A failed write is dropped: the
    /// values stay in memory and the next Save tries again.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                var tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(_values, JsonOptions));
                File.Move(tempPath, _filePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Debug.WriteLine($"Settings not saved: {ex.Message}");
            }
        }
    }
}
