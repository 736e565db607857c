/*
 * Backs a screen that imports an audio or video file for transcription. InitializeAsync fills the
 * workspace, language and model pickers and picks defaults from preferred languages and saved
 * settings. The Import command then passes the chosen file and options to the import service,
 * shows its progress, and reports either an error message or the new session id. The Cancel
 * command and Import share one CancellationTokenSource, which exists only while an import is
 * running.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.ViewModels.Recording;

public sealed partial class FileImportViewModel : ObservableObject
{
    private readonly IFileImportTranscriptionService _import;
    private readonly IWorkspaceService _workspaces;
    private readonly IWhisperModelManager _whisperModels;
    private readonly ISettingsService _settings;
    private readonly IAiProviderService _providers;
    private readonly IPreferredLanguageService _preferredLanguages;
    private readonly ILogger<FileImportViewModel> _logger;
    /// <summary>
    /// Created at the start of Import and disposed and set to null in its finally block, so Cancel
    /// does nothing when no import is running.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<WorkspaceOption> Workspaces { get; } = new();
    public ObservableCollection<LanguageOption> Languages { get; } = new();
    public ObservableCollection<ModelOption> AvailableModels { get; } = new();
    public IReadOnlyList<SpeakerCountOption> SpeakerCounts { get; } = BuildSpeakerCounts();

    [ObservableProperty] private WorkspaceOption? _selectedWorkspace;
    /// <summary>
    /// ShowSpeakerCount reads both SelectedModel and DiarizationEnabled, so a change to either
    /// raises its notification.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSpeakerCount))] private ModelOption? _selectedModel;
    [ObservableProperty] private SpeakerCountOption? _selectedSpeakerCount;
    [ObservableProperty] private LanguageOption? _selectedLanguage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSpeakerCount))] private bool _diarizationEnabled = true;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand))] private string? _selectedFilePath;
    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _statusText;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand))] private bool _isImporting;
    [ObservableProperty] private string? _errorMessage;

    public FileImportViewModel(
        IFileImportTranscriptionService import,
        IWorkspaceService workspaces,
        IWhisperModelManager whisperModels,
        ISettingsService settings,
        IAiProviderService providers,
        IPreferredLanguageService preferredLanguages,
        ILogger<FileImportViewModel> logger)
    {
        _import = import;
        _workspaces = workspaces;
        _whisperModels = whisperModels;
        _settings = settings;
        _providers = providers;
        _preferredLanguages = preferredLanguages;
        _logger = logger;
    }

    private static IReadOnlyList<SpeakerCountOption> BuildSpeakerCounts()
    {
        var options = new List<SpeakerCountOption>
        {
            new(null, "Auto-detect")
        };

        // The result holds nine options: index 0 has a null count meaning auto-detect, and for
        // example i = 2 produces the label "2 speakers".
        for (var i = 1; i <= 8; i++)
        {
            options.Add(new SpeakerCountOption(i, i == 1 ? "1 speaker" : $"{i} speakers"));
        }

        return options;
    }

    public IReadOnlyList<string> SupportedExtensions => _import.SupportedExtensions;

    public Guid? CompletedSessionId { get; private set; }

    public event Action<Guid>? ImportCompleted;

    /// <summary>
    /// With nothing selected, for example before InitializeAsync, the language sent is "auto".
    /// </summary>
    public string Language => SelectedLanguage?.Code ?? "auto";
    /// <summary>
    /// A cloud model picks speakers itself, so the picker is hidden for it. A null model still
    /// shows the picker while diarization is on, because null is not equal to true.
    /// </summary>
    public bool ShowSpeakerCount => DiarizationEnabled && SelectedModel?.IsCloud != true;

    public async Task InitializeAsync()
    {
        // Clearing first means a second call rebuilds the list instead of adding duplicates. The
        // first entry has a null id and stands for no workspace.
        Workspaces.Clear();
        Workspaces.Add(new WorkspaceOption(null, "Global only"));
        foreach (var workspace in await _workspaces.GetAllWorkspacesAsync().ConfigureAwait(true))
        {
            Workspaces.Add(new WorkspaceOption(workspace.Id, workspace.Name));
        }

        // The workspace always resets to "Global only", but ??= keeps a speaker count the user has
        // already chosen.
        SelectedWorkspace = Workspaces[0];
        SelectedSpeakerCount ??= SpeakerCounts[0];
        // ConfigureAwait(true) resumes on the captured synchronization context, which is where the
        // bound observable collections are changed.
        await LoadLanguagesAsync().ConfigureAwait(true);
        await LoadModelsAsync().ConfigureAwait(true);
    }

    private async Task LoadLanguagesAsync()
    {
        Languages.Clear();
        Languages.Add(LanguageOption.Auto);

        var preferred = await _preferredLanguages.GetAllAsync().ConfigureAwait(true);
        foreach (var language in preferred)
        {
            Languages.Add(new LanguageOption(language.Code, language.DisplayName));
        }

        // Every preferred language was added above, so the default is normally found; the
        // case-insensitive match falls back to Auto otherwise.
        var defaultCode = preferred.FirstOrDefault(p => p.IsDefault)?.Code;
        SelectedLanguage = defaultCode is null
            ? Languages[0]
            : Languages.FirstOrDefault(l => string.Equals(l.Code, defaultCode, StringComparison.OrdinalIgnoreCase))
                ?? Languages[0];
    }

    private async Task LoadModelsAsync()
    {
        AvailableModels.Clear();
        var available = await _whisperModels.GetAvailableModelsAsync().ConfigureAwait(true);
        foreach (var m in available)
        {
            // Models whose Id does not parse as a WhisperModelSize name are left out of the list.
            if (Enum.TryParse<WhisperModelSize>(m.Id, ignoreCase: true, out var size))
            {
                AvailableModels.Add(new ModelOption(
                    size,
                    m.DisplayName,
                    DeterministicModelId.ForWhisper(m.Id),
                    m.IsDownloaded,
                    IsCloud: false,
                    m.SizeBytes));
            }
        }

        var settings = await _settings.LoadAsync().ConfigureAwait(true);
        var active = LongFormModelResolver.ResolveActive(settings);
        // The choice is made before the cloud option is appended, so the default is always a local
        // model: the one matching the size from settings, else the first, else null.
        SelectedModel = AvailableModels.FirstOrDefault(m => m.Size == active)
                        ?? AvailableModels.FirstOrDefault();

        await AddCloudDiarizationOptionAsync().ConfigureAwait(true);
    }

    private async Task AddCloudDiarizationOptionAsync()
    {
        try
        {
            var models = await _providers.GetAllModelsAsync().ConfigureAwait(true);
            // Only the first provider model whose id contains "diarize" or whose display name
            // contains "diariz" is offered.
            var diarizationModel = models.FirstOrDefault(m =>
                m.ModelId.Contains("diarize", StringComparison.OrdinalIgnoreCase)
                || m.DisplayName.Contains("diariz", StringComparison.OrdinalIgnoreCase));

            if (diarizationModel is not null)
            {
                AvailableModels.Add(ModelOption.Cloud(diarizationModel.Id, diarizationModel.DisplayName + " · auto speakers (cloud)"));
            }
        }
        catch (Exception ex)
        {
            // The error is logged at debug level and swallowed, so the local models already loaded
            // stay usable.
            _logger.LogDebug(ex, "Could not load cloud diarization model option");
        }
    }

    public async Task<bool> DownloadModelAsync(Guid modelId, IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        var index = -1;
        for (var i = 0; i < AvailableModels.Count; i++)
        {
            // Cloud entries are skipped, so asking to download one returns false.
            if (AvailableModels[i].Id == modelId && !AvailableModels[i].IsCloud)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return false;
        }

        var model = AvailableModels[index];
        if (model.IsDownloaded)
        {
            return true;
        }

        // If the download throws or is canceled, the exception reaches the caller and the entry
        // stays marked as not downloaded.
        await _whisperModels.DownloadModelAsync(model.Size, progress, cancellationToken).ConfigureAwait(true);
        var updated = model with { IsDownloaded = true };
        // The record is replaced by index to raise a collection change. SelectedModel is also
        // moved to the new instance so it does not keep the stale copy.
        AvailableModels[index] = updated;
        if (SelectedModel?.Id == modelId)
        {
            SelectedModel = updated;
        }

        return true;
    }

    public void SetSelectedFile(string? path)
    {
        // Setting the path re-evaluates ImportCommand, and any error from an earlier attempt is
        // cleared.
        SelectedFilePath = path;
        FileName = Path.GetFileName(path);
        ErrorMessage = null;
    }

    private bool CanImport() => !IsImporting && !string.IsNullOrEmpty(SelectedFilePath);

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task Import()
    {
        // Repeats the CanImport check in case the method runs without going through the command's
        // CanExecute.
        if (string.IsNullOrEmpty(SelectedFilePath))
        {
            return;
        }

        ErrorMessage = null;
        IsImporting = true;
        Progress = 0;
        StatusText = "Preparing…";
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        // Progress<T> posts callbacks to the context captured here. The fraction is scaled to a
        // percentage, so 0.25 shows as 25.
        var progress = new Progress<LongFormProgress>(p =>
        {
            Progress = p.Fraction * 100.0;
            StatusText = LongFormStatus.Describe(p);
        });

        try
        {
            // Cloud diarization ignores the chosen speaker count and sends null instead; for local
            // models, "Auto-detect" also sends null.
            var isCloud = SelectedModel?.IsCloud ?? false;
            var sessionId = await _import.ImportAsync(
                SelectedFilePath,
                new FileImportOptions(
                    Language,
                    SelectedWorkspace?.Id,
                    DiarizationEnabled,
                    SelectedModel?.Id,
                    SpeakerCount: isCloud ? null : SelectedSpeakerCount?.Count,
                    UseCloudDiarization: isCloud),
                progress,
                _cts.Token).ConfigureAwait(true);

            // The id is stored before the event fires, so handlers can read CompletedSessionId.
            CompletedSessionId = sessionId;
            ImportCompleted?.Invoke(sessionId);
        }
        catch (OperationCanceledException)
        {
            // A cancellation gets a fixed message and is not logged, unlike other failures.
            ErrorMessage = "Import canceled.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "File import failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            // This runs on success, cancellation and failure alike. Clearing IsImporting enables
            // ImportCommand again.
            IsImporting = false;
            StatusText = null;
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // This only signals the token; Import ends through its OperationCanceledException path if
        // the service observes the token.
        _cts?.Cancel();
    }
}
