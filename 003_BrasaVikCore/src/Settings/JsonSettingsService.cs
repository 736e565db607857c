using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Storage;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Settings;

/// <summary>
/// Settings kept as one JSON file in %AppData%/BrasaVik. A missing or unreadable file gives the
/// defaults; every load hands out a fresh copy of the cached snapshot, so a caller that edits its
/// copy changes nothing until it saves. Saves write a temp file and rename it over the old one.
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath;
    private readonly ILogger<JsonSettingsService> _logger;
    private readonly object _gate = new();
    private string? _snapshot;

    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    public JsonSettingsService(ILogger<JsonSettingsService> logger, string? filePath = null)
    {
        _logger = logger;
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik", "settings.json");
    }

    public Task<AppSettings> LoadAsync() => Task.Run(LoadSync);

    public AppSettings LoadSync()
    {
        lock (_gate)
        {
            _snapshot ??= ReadFile();
            return JsonSerializer.Deserialize<AppSettings>(_snapshot, JsonOptions)!;
        }
    }

    public Task SaveAsync(AppSettings settings, string savedBy = "System",
        SettingsChangeKind changeKind = SettingsChangeKind.All, [CallerMemberName] string caller = "")
        => Task.Run(() => SaveSync(settings, savedBy, changeKind, caller));

    public void SaveSync(AppSettings settings, string savedBy = "System",
        SettingsChangeKind changeKind = SettingsChangeKind.All, [CallerMemberName] string caller = "")
    {
        lock (_gate)
        {
            var meta = settings.Metadata ??= new SettingsMetadata();
            meta.SaveCount++;
            meta.LastSavedBy = savedBy;
            meta.LastSavedCaller = caller;
            meta.LastSavedAtUtc = DateTime.UtcNow;
            meta.AppVersion = typeof(JsonSettingsService).Assembly.GetName().Version?.ToString() ?? string.Empty;
            _snapshot = JsonSerializer.Serialize(settings, JsonOptions);
            Write(_snapshot);
        }
        _logger.LogDebug("Settings saved by {SavedBy} ({Caller}): {Kind}", savedBy, caller, changeKind);
        SettingsChanged?.Invoke(this, new SettingsChangedEventArgs
        {
            Settings = JsonSerializer.Deserialize<AppSettings>(_snapshot, JsonOptions)!,
            ChangeKind = changeKind,
            SavedBy = savedBy,
        });
    }

    /// <summary>Reads and migrates the file; a migrated result is written back at once.</summary>
    private string ReadFile()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(_filePath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Settings file {Path} is unreadable; using defaults", _filePath);
        }
        var onDisk = settings is not null;
        settings ??= new AppSettings();
        var migrated = SettingsMigrator.TryMigrate(settings, _logger);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        if (migrated && onDisk)
            Write(json);
        return json;
    }

    private void Write(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var temp = _filePath + ".tmp";
        File.WriteAllText(temp, json);
        AtomicRename.Replace(temp, _filePath);
    }
}
