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
/// copy changes nothing until it saves. A save writes only the sections its change kind names (see
/// <see cref="SectionsOf"/>) over the current settings, <see cref="SettingsChangeKind.All"/> the whole copy.
/// Saves write a temp file and rename it over the old one.
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    /// <summary>
    /// Enums are stored as their names, not numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // The part of AppSettings each change kind names: what the page or caller saving with it owns.
    private static readonly (SettingsChangeKind Kind, string[] Properties)[] Sections =
    [
        (SettingsChangeKind.Hotkeys, [nameof(AppSettings.ActivationHotkey), nameof(AppSettings.SecondaryActivationHotkey), nameof(AppSettings.CommandModeHotkey),
            nameof(AppSettings.AiRefinementToggleHotkey), nameof(AppSettings.HandsFreeToggleHotkey), nameof(AppSettings.SmartInjectionToggleHotkey)]),
        (SettingsChangeKind.Audio, [nameof(AppSettings.SelectedAudioDeviceId), nameof(AppSettings.SoundEffectsEnabled), nameof(AppSettings.WhisperModeEnabled),
            nameof(AppSettings.AudioProcessing), nameof(AppSettings.DictationMode), nameof(AppSettings.SilenceTimeoutSeconds), nameof(AppSettings.MaxRecordingDurationSeconds)]),
        (SettingsChangeKind.General, [nameof(AppSettings.PrivacyTier), nameof(AppSettings.OverlayPosition), nameof(AppSettings.BalloonPosition), nameof(AppSettings.OverlayStyle),
            nameof(AppSettings.TextInjectionMode), nameof(AppSettings.RdpNewlineMode), nameof(AppSettings.AiRefinementEnabled), nameof(AppSettings.SmartSpaceInjectionEnabled),
            nameof(AppSettings.TeamDictionaryEnabled), nameof(AppSettings.DebugLoggingEnabled), nameof(AppSettings.VerbosePromptLoggingEnabled), nameof(AppSettings.AutoStartEnabled),
            nameof(AppSettings.StartMinimized), nameof(AppSettings.ModelMemory), nameof(AppSettings.Storage), nameof(AppSettings.DefaultLanguage), nameof(AppSettings.UiLanguage),
            nameof(AppSettings.Theme)]),
        (SettingsChangeKind.LlmProvider | SettingsChangeKind.TieredModels | SettingsChangeKind.ModelLifecycle | SettingsChangeKind.ModelId,
            [nameof(AppSettings.LlmProvider), nameof(AppSettings.ActiveTextProcessingModelId)]),
        (SettingsChangeKind.WhisperModel | SettingsChangeKind.Provider | SettingsChangeKind.ModelLifecycle | SettingsChangeKind.ModelId,
            [nameof(AppSettings.AsrProvider), nameof(AppSettings.WhisperModel), nameof(AppSettings.SelectedAsrModelId), nameof(AppSettings.UseGpuForDictation),
            nameof(AppSettings.ActiveSpeechRecognitionModelId)]),
        (SettingsChangeKind.AdminApplied, [nameof(AppSettings.ActiveSpeechRecognitionModelId)]),
        (SettingsChangeKind.Workspaces, [nameof(AppSettings.Workspaces)]),
        (SettingsChangeKind.ModelMemory, [nameof(AppSettings.ModelMemory)]),
        (SettingsChangeKind.Storage, [nameof(AppSettings.Storage)]),
        (SettingsChangeKind.UiLanguage, [nameof(AppSettings.UiLanguage)]),
        (SettingsChangeKind.IntranetSync, [nameof(AppSettings.IntranetSyncEnabled), nameof(AppSettings.IntranetSyncAutoStart)]),
        (SettingsChangeKind.CloudSync, [nameof(AppSettings.CloudSyncEnabled), nameof(AppSettings.PendingSyncConversions), nameof(AppSettings.PlatformAccount)]),
        (SettingsChangeKind.AccountInfo, [nameof(AppSettings.PlatformAccount)]),
        (SettingsChangeKind.WakeWord, [nameof(AppSettings.WakeWord)]),
        (SettingsChangeKind.AudioDevice, [nameof(AppSettings.SelectedAudioDeviceId)]),
        (SettingsChangeKind.Dictation, [nameof(AppSettings.AiRefinementEnabled), nameof(AppSettings.DictationMode)]),
        (SettingsChangeKind.Factory, [nameof(AppSettings.AudioProcessing)]),
        (SettingsChangeKind.InjectionRules, [nameof(AppSettings.TextInjectionRules)]),
        (SettingsChangeKind.Transcription, [nameof(AppSettings.WhisperModeEnabled), nameof(AppSettings.TextInjectionMode), nameof(AppSettings.RdpNewlineMode)]),
    ];

    /// <summary>The AppSettings properties a save of <paramref name="kind"/> writes.</summary>
    public static IReadOnlySet<string> SectionsOf(SettingsChangeKind kind) =>
        Sections.Where(s => (kind & s.Kind) != 0).SelectMany(s => s.Properties).ToHashSet();

    private readonly string _filePath;
    private readonly ILogger<JsonSettingsService> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// The serialized JSON, not an object, so each load deserializes an independent copy. It stays
    /// null until the first load or save reads the file.
    /// </summary>
    private string? _snapshot;

    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    public JsonSettingsService(ILogger<JsonSettingsService> logger, string? filePath = null)
    {
        _logger = logger;
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik", "settings.json");
    }

    /// <summary>
    /// The file read is moved off the caller's thread.
    /// </summary>
    public Task<AppSettings> LoadAsync() => Task.Run(LoadSync);

    public AppSettings LoadSync()
    {
        lock (_gate)
        {
            // The file is read once, lazily, under the lock; later loads reuse the snapshot.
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
            // A partial save starts from the current snapshot and copies in only the properties
            // its kind names. A caller's stale copy therefore cannot overwrite sections other
            // callers saved meanwhile. An AccountInfo save, for example, writes only
            // PlatformAccount.
            if (changeKind != SettingsChangeKind.All)
            {
                var current = JsonSerializer.Deserialize<AppSettings>(_snapshot ??= ReadFile(), JsonOptions)!;
                // SectionsOf matches any shared flag bit, so ModelLifecycle or ModelId writes both
                // the LLM and ASR entries, and CloudSync also writes PlatformAccount. The names
                // come from nameof, so GetProperty finds them.
                foreach (var property in SectionsOf(changeKind).Select(name => typeof(AppSettings).GetProperty(name)!))
                    property.SetValue(current, property.GetValue(settings));
                settings = current;
            }
            // Metadata is stamped on every save. On a partial save it comes from the current
            // settings, not the caller's copy.
            var meta = settings.Metadata ??= new SettingsMetadata();
            meta.SaveCount++;
            meta.LastSavedBy = savedBy;
            meta.LastSavedCaller = caller;
            meta.LastSavedAtUtc = DateTime.UtcNow;
            meta.AppVersion = typeof(JsonSettingsService).Assembly.GetName().Version?.ToString() ?? string.Empty;
            // The snapshot is replaced before the file is written, so later loads see this save.
            _snapshot = JsonSerializer.Serialize(settings, JsonOptions);
            Write(_snapshot);
        }
        // Logging and the event run after the lock is released. Each handler's Settings is a fresh
        // copy, so editing it changes nothing stored.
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
            // A missing file, an unreadable file and a file holding JSON null all fall back to the
            // defaults below.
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
        // Only a migrated file that existed is written back. Defaults are never written here, so
        // an unreadable file stays on disk until the next save.
        if (migrated && onDisk)
            Write(json);
        return json;
    }

    private void Write(string json)
    {
        // The directory may not exist on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var temp = _filePath + ".tmp";
        // Writing a temp file and renaming it means an interrupted write leaves the previous file
        // whole.
        File.WriteAllText(temp, json);
        AtomicRename.Replace(temp, _filePath);
    }
}
