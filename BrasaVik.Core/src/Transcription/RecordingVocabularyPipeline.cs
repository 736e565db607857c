using BrasaVik.Abstractions.Dictionary;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Sync;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Vocabulary for long-form transcription: the Whisper initial prompt from global and workspace
/// vocabulary plus personal-dictionary triggers, and dictionary substitutions on the output.
/// </summary>
public sealed class RecordingVocabularyPipeline
{
    private readonly ISettingsService _settingsService;
    private readonly IDictionaryService? _dictionaryService;
    private readonly ISyncedSettingsStore? _syncedSettingsStore;

    public RecordingVocabularyPipeline(ISettingsService settingsService, IDictionaryService? dictionaryService = null,
        ISyncedSettingsStore? syncedSettingsStore = null)
    {
        _settingsService = settingsService;
        _dictionaryService = dictionaryService;
        _syncedSettingsStore = syncedSettingsStore;
    }

    public Task<AppSettings> LoadSettingsAsync(CancellationToken cancellationToken) => _settingsService.LoadAsync();

    /// <summary>
    /// Without a synced store, empty synced settings are used.
    /// </summary>
    public async Task<string?> BuildPromptAsync(Workspace? workspace, AppSettings settings, CancellationToken cancellationToken)
    {
        var synced = _syncedSettingsStore != null ? await _syncedSettingsStore.LoadAsync(cancellationToken) : new SyncedSettingsData();
        // Long-form runs on the local Whisper engine, so the default ASR is not a cloud one.
        var composition = WorkspaceGlobalLayerExtensions.ResolveVocabularyComposition(workspace, synced, false);
        // Triggers stay null, not empty, when the dictionary is absent or turned off.
        List<string>? triggers = null;
        if (_dictionaryService != null && settings.PersonalDictionaryEnabled)
        {
            // Only enabled entries that are not snippets contribute their trigger words.
            triggers = (await _dictionaryService.GetEntriesAsync()).Where(e => e.IsEnabled && !e.IsSnippet).Select(e => e.Trigger).ToList();
        }
        return AsrPromptBuilder.Build(workspace!, synced, composition, triggers);
    }

    /// <summary>
    /// Text comes back unchanged when there is no dictionary, the dictionary is off, or the text is
    /// empty. Cancellation is checked only before the dictionary call.
    /// </summary>
    public async Task<string> ApplySubstitutionsAsync(string text, AppSettings settings, CancellationToken cancellationToken)
    {
        if (_dictionaryService == null || !settings.PersonalDictionaryEnabled || text.Length == 0)
        {
            return text;
        }
        cancellationToken.ThrowIfCancellationRequested();
        return await _dictionaryService.ApplyToTextAsync(text);
    }
}
