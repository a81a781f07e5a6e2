using System.Text.Json;
using System.Text.Json.Serialization;
using WhisprFree.Core.Settings;
using WhisprFree.Platform.Diagnostics;

namespace WhisprFree.Platform.Settings;

/// <summary>
/// Keeps <see cref="AppSettings"/> as indented JSON, enums written by name so the file stays
/// readable and survives reordering of enum members.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    /// <summary>
    /// Without a path the settings live in %APPDATA%\WhisprFree\settings.json; tests pass their own
    /// file.
    /// </summary>
    public JsonSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WhisprFree", "settings.json");
    }

    /// <summary>A missing or unreadable file gives the defaults, so a bad file never stops start-up.</summary>
    public AppSettings Load()
    {
        if (!File.Exists(_path)) return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write($"settings: unreadable {_path}, using defaults: {ex.Message}");
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }
}
