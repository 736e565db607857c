/*
 * Backs the history settings page by loading saved transcription records from the history service
 * one page at a time. It filters the loaded page by search text and merges it with recent
 * recording sessions and three source toggles into MergedItems for display. Selecting a record
 * opens a detail drawer that resolves model display names and builds a workspace picker; the
 * reprocess, retry-upload and copy-prompt commands then rewrite or read that selected record.
 * Service events and background results are posted to the UI thread before they touch bound
 * collections. Dispose detaches the service event handlers and disposes any open transcript
 * viewer, so it must be called when the page is discarded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Dictionary;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.IDE;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Llm;
using BrasaVik.Core.Services;
using BrasaVik.Core.ViewModels.Recording;
using BrasaVik.Core.ViewModels.Settings;
using BrasaVik.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class HistorySettingsViewModel : ViewModelBase, IDisposable
{
    private readonly ITransactionHistoryService _historyService;
    private readonly ILogger<HistorySettingsViewModel> _logger;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// The nullable dependencies stay null when not supplied, and each feature that needs one
    /// returns early, logs, or skips that step instead of failing.
    /// </summary>
    private readonly ILlmRefinementService? _llmRefinementService;
    private readonly IWorkspaceService? _workspaceService;
    private readonly IDictionaryService? _dictionaryService;
    private readonly ISettingsService _settingsService;
    private readonly IFileTranscriptionService? _fileTranscriptionService;
    private readonly WhisperModelSettingsViewModel? _whisperModelSettings;
    private readonly LlmProviderSettingsViewModel? _llmProviderSettings;
    private readonly IAiProviderService? _aiProviderService;
    private readonly IUploadRetryService? _uploadRetryService;
    private readonly IRecordingHistoryService? _recordingHistory;
    private readonly IServiceProvider? _services;
    /// <summary>
    /// Maps "provider name/model id" keys to display names, ignoring case. It stays null until the
    /// first model-name lookup that has an AI provider service, and after that it is never rebuilt.
    /// </summary>
    private Dictionary<string, string>? _modelDisplayNameCache;
    /// <summary>
    /// Records per page, used both for the skip offset in LoadPageAsync and for the page-count
    /// arithmetic in LoadAsync and DeleteRecordAsync.
    /// </summary>
    private const int PageSize = 20;

    /// <summary>
    /// Injected by the View to show a confirmation dialog. Returns true if confirmed.
    /// Parameters: title, message.
    /// </summary>
    public Func<string, string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// The count comes from the history service (or is decremented locally after a delete) and is
    /// not derived from Records, which holds only the current page.
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// Recomputed in RefreshMergedItems from the merged row count. It can therefore be true while
    /// records exist, for example when every source toggle is off.
    /// </summary>
    [ObservableProperty]
    private bool _isEmpty = true;

    /// <summary>
    /// Set by the view; turning it off unloads the rows and makes OnRecordSaved stop reloading.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    /// <summary>
    /// Changing it both notifies MergedItems through the attribute and rebuilds FilteredRecords
    /// through OnSearchTextChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MergedItems))]
    private string _searchText = string.Empty;

    /// <summary>
    /// A non-null value opens the drawer and starts the drawer loaders; null closes it and clears
    /// the workspace picker.
    /// </summary>
    [ObservableProperty]
    private TransactionRecordViewModel? _selectedDetailRecord;

    [ObservableProperty]
    private bool _isDrawerOpen;

    [ObservableProperty]
    private string _drawerAsrModelName = "";

    [ObservableProperty]
    private string _drawerLlmModelName = "";

    /// <summary>
    /// Read by ReprocessLlmAsync as the explicit workspace choice; a null value makes that command
    /// fall back to the record's detected workspace.
    /// </summary>
    [ObservableProperty]
    private ReprocessWorkspaceOption? _selectedReprocessWorkspaceOption;

    public ObservableCollection<ReprocessWorkspaceOption> ReprocessWorkspaceOptions { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MergedItems))]
    private bool _showDictation = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MergedItems))]
    private bool _showLiveMeetings = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MergedItems))]
    private bool _showFileImports = true;

    /// <summary>
    /// This view model owns the viewer: a replaced or closed viewer is disposed here, as is the
    /// current one in Dispose.
    /// </summary>
    [ObservableProperty]
    private TranscriptViewerViewModel? _selectedViewer;

    public ObservableCollection<TransactionRecordViewModel> Records { get; } = [];
    public ObservableCollection<TransactionRecordViewModel> FilteredRecords { get; } = [];

    /// <summary>
    /// Kept as a plain list rather than an observable collection, so changes reach the view only
    /// through the MergedItems notification raised by RefreshMergedItems.
    /// </summary>
    private readonly System.Collections.Generic.List<RecordingHistoryItemViewModel> _recordingRows = new();

    /// <summary>
    /// Built anew on every read: transaction rows come already filtered by ApplyFilter, recording
    /// rows are filtered here by the current search, and the toggles are passed as a HistoryFilter.
    /// </summary>
    public IReadOnlyList<IHistoryRow> MergedItems =>
        HistoryMerge.Build(
            FilteredRecords,
            FilterRecordings(_recordingRows, SearchText),
            new HistoryFilter(ShowDictation, ShowLiveMeetings, ShowFileImports));

    /// <summary>
    /// Both display strings are formatted by the localization service with arguments, so they must
    /// also be re-raised when the language changes.
    /// </summary>
    public string TotalCountDisplay => _loc.GetString("settings.history.total", TotalCount);
    public string PageDisplay => _loc.GetString("settings.history.pageDisplay", CurrentPage, TotalPages);
    public bool HasPreviousPage => CurrentPage > 1;
    public bool HasNextPage => CurrentPage < TotalPages;

    /// <summary>
    /// The three page-dependent properties are computed, so they have to be re-raised by hand
    /// whenever CurrentPage or TotalPages changes.
    /// </summary>
    private void NotifyPaginationChanged()
    {
        OnPropertyChanged(nameof(PageDisplay));
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(HasNextPage));
    }

    partial void OnTotalCountChanged(int value) => OnPropertyChanged(nameof(TotalCountDisplay));

    partial void OnCurrentPageChanged(int value) => NotifyPaginationChanged();

    partial void OnTotalPagesChanged(int value) => NotifyPaginationChanged();

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Hiding the page drops the loaded rows to free them. Showing it again does not reload
    /// anything here, so LoadAsync has to be called for rows to reappear.
    /// </summary>
    partial void OnIsVisibleChanged(bool value)
    {
        if (!value)
            Unload();
    }

    /// <summary>
    /// Any playing audio is stopped first, because the shared playback service belongs to the
    /// record that is being deselected.
    /// </summary>
    partial void OnSelectedDetailRecordChanged(TransactionRecordViewModel? value)
    {
        TransactionRecordViewModel.PlaybackService?.Stop();
        IsDrawerOpen = value != null;
        if (value != null)
        {
            // The three loaders run without being awaited. The workspace builder discards its
            // result if the selection has changed by the time it finishes; the model-name loader
            // does not check this.
            _ = EnsureModelListsLoadedAsync();
            _ = ResolveDrawerModelNamesAsync(value);
            _ = BuildReprocessWorkspaceOptionsAsync(value);
            return;
        }
        ReprocessWorkspaceOptions.Clear();
        SelectedReprocessWorkspaceOption = null;
    }

    partial void OnShowDictationChanged(bool value) => RefreshMergedItems();

    partial void OnShowLiveMeetingsChanged(bool value) => RefreshMergedItems();

    partial void OnShowFileImportsChanged(bool value) => RefreshMergedItems();

    /// <summary>
    /// Event subscriptions made here are paired with the unsubscriptions in Dispose, apart from the
    /// language handler, which is a lambda.
    /// </summary>
    public HistorySettingsViewModel(
        ITransactionHistoryService historyService,
        ILogger<HistorySettingsViewModel> logger,
        ILocalizationService localizationService,
        ISettingsService settingsService,
        ILlmRefinementService? llmRefinementService = null,
        IWorkspaceService? spaceService = null,
        IDictionaryService? dictionaryService = null,
        IAudioPlaybackService? audioPlaybackService = null,
        IStoragePathResolver? storageResolver = null,
        IFileTranscriptionService? fileTranscriptionService = null,
        WhisperModelSettingsViewModel? whisperModelSettings = null,
        LlmProviderSettingsViewModel? llmProviderSettings = null,
        IAiProviderService? aiProviderService = null,
        Abstractions.Asr.IUploadRetryService? uploadRetryService = null,
        IRecordingHistoryService? recordingHistory = null,
        IServiceProvider? services = null)
    {
        _historyService = historyService;
        _logger = logger;
        _loc = localizationService;
        _settingsService = settingsService;
        _llmRefinementService = llmRefinementService;
        _workspaceService = spaceService;
        _dictionaryService = dictionaryService;
        _fileTranscriptionService = fileTranscriptionService;
        _whisperModelSettings = whisperModelSettings;
        _llmProviderSettings = llmProviderSettings;
        _aiProviderService = aiProviderService;
        _uploadRetryService = uploadRetryService;
        _recordingHistory = recordingHistory;
        _services = services;

        _historyService.RecordSaved += OnRecordSaved;
        _historyService.HistoryCleared += OnHistoryCleared;
        if (_recordingHistory != null)
            _recordingHistory.RecordingsChanged += OnRecordingsChanged;

        _loc.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(TotalCountDisplay));
            OnPropertyChanged(nameof(PageDisplay));
        };

        // These are static members, so the values are shared by every TransactionRecordViewModel,
        // and the most recently constructed instance of this class sets them.
        TransactionRecordViewModel.PlaybackService = audioPlaybackService;
        TransactionRecordViewModel.StorageResolver = storageResolver;
        TransactionRecordViewModel.Loc = localizationService;
    }

    /// <summary>
    /// The property-changed notification is raised before IsEmpty is computed, and that count reads
    /// a freshly built merged list.
    /// </summary>
    private void RefreshMergedItems()
    {
        OnPropertyChanged(nameof(MergedItems));
        IsEmpty = MergedItems.Count == 0;
    }

    /// <summary>
    /// A blank search returns the rows unchanged. Otherwise the trimmed query is matched
    /// case-insensitively against title or subtitle; for example, " team " matches a title of "Team
    /// sync".
    /// </summary>
    private static IEnumerable<IHistoryRow> FilterRecordings(
        IEnumerable<RecordingHistoryItemViewModel> rows, string search)
    {
        if (string.IsNullOrWhiteSpace(search)) return rows;
        var q = search.Trim();
        return rows.Where(r =>
            r.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            r.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fetches at most 100 recent sessions and replaces the row list wholesale. Failures are logged
    /// and leave the previous rows in place.
    /// </summary>
    private async Task LoadRecordingsAsync()
    {
        if (_recordingHistory is null) return;
        try
        {
            var all = await _recordingHistory.GetRecentAsync(count: 100);
            _recordingRows.Clear();
            foreach (var s in all)
                _recordingRows.Add(RecordingHistoryItemViewModel.From(s));
            RefreshMergedItems();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to load recordings"); }
    }

    private void OnRecordingsChanged()
    {
        // Posting moves the reload and its list updates onto the UI thread, whichever thread
        // raises the event.
        Dispatcher.UIThread.Post(() => LoadRecordingsAsync());
    }

    /// <summary>
    /// Recording rows open in a transcript viewer resolved from the service provider, while
    /// transaction rows open in the detail drawer; only one of the two is shown at a time.
    /// </summary>
    [RelayCommand]
    private async Task OpenRow(IHistoryRow row)
    {
        if (row is RecordingHistoryItemViewModel rec)
        {
            if (_services is null) return;
            // Clearing the detail record closes the drawer and stops playback before the viewer
            // loads.
            SelectedDetailRecord = null;
            var viewer = _services.GetRequiredService<TranscriptViewerViewModel>();
            await viewer.LoadAsync(rec.SessionId);
            // The old viewer is disposed only after the new one has loaded, so an exception in
            // LoadAsync leaves the previous viewer in place.
            SelectedViewer?.Dispose();
            SelectedViewer = viewer;
        }
        else if (row is TransactionRecordViewModel tx)
        {
            // Closing the viewer first keeps the viewer and the drawer from being open together.
            CloseViewer();
            SelectedDetailRecord = tx;
        }
    }

    [RelayCommand]
    private void CloseViewer()
    {
        SelectedViewer?.Dispose();
        SelectedViewer = null;
    }

    [RelayCommand]
    private void TranscribeFile()
    {
        if (_services is null) return;
        var launcher = _services.GetRequiredService<IMeetingUiLauncher>();
        launcher.ShowFileImport(OnImportCompleted);
    }

    /// <summary>
    /// The disposed flag is checked both before and after the recordings reload, because the page
    /// may be torn down while the await is pending. Exceptions are caught and logged.
    /// </summary>
    private async void OnImportCompleted(Guid sessionId)
    {
        try
        {
            if (_disposed) return;
            await LoadRecordingsAsync();
            if (_disposed || _services is null) return;
            SelectedDetailRecord = null;
            var viewer = _services.GetRequiredService<TranscriptViewerViewModel>();
            await viewer.LoadAsync(sessionId);
            SelectedViewer?.Dispose();
            SelectedViewer = viewer;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to open transcript viewer after import {SessionId}", sessionId); }
    }

    /// <summary>
    /// Builds the picker options in a fixed order: the original workspace (live or marked deleted)
    /// if the record had one, then the "none" option, then every other workspace.
    /// </summary>
    private async Task BuildReprocessWorkspaceOptionsAsync(TransactionRecordViewModel recordVm)
    {
        if (_workspaceService is null) return;
        var metadata = recordVm.Record.Metadata;
        try
        {
            var workspaces = await _workspaceService.GetAllWorkspacesAsync();
            Workspace? matchedWorkspace = null;

            // The stored id is tried first; the name match is a case-insensitive fallback for when
            // the id is missing or no longer matches any workspace.
            if (metadata.MatchedWorkspaceId.HasValue)
                matchedWorkspace = workspaces.FirstOrDefault(w => w.Id == metadata.MatchedWorkspaceId.Value);

            if (matchedWorkspace == null && !string.IsNullOrEmpty(metadata.MatchedWorkspaceName))
                matchedWorkspace = workspaces.FirstOrDefault(w =>
                    string.Equals(w.Name, metadata.MatchedWorkspaceName, StringComparison.OrdinalIgnoreCase));

            var options = new List<ReprocessWorkspaceOption>();

            ReprocessWorkspaceOption? originalOption = null;
            if (matchedWorkspace != null)
            {
                originalOption = new ReprocessWorkspaceOption
                {
                    WorkspaceId = matchedWorkspace.Id,
                    DisplayName = matchedWorkspace.Name + " (original)",
                    IsOriginal = true
                };
                options.Add(originalOption);
            }
            else if (!string.IsNullOrEmpty(metadata.MatchedWorkspaceName))
            {
                originalOption = new ReprocessWorkspaceOption
                {
                    WorkspaceId = null,
                    DisplayName = metadata.MatchedWorkspaceName + " (deleted)",
                    IsOriginal = true,
                    IsMissing = true
                };
                options.Add(originalOption);
            }

            var noneOption = new ReprocessWorkspaceOption
            {
                WorkspaceId = null,
                DisplayName = _loc.GetString("history.reprocess.noneOption"),
                IsNone = true
            };
            options.Add(noneOption);

            foreach (var space in workspaces)
            {
                // The matched workspace already appears as the original option, so it is skipped
                // here to avoid listing it twice.
                if (matchedWorkspace != null && space.Id == matchedWorkspace.Id)
                    continue;
                options.Add(new ReprocessWorkspaceOption
                {
                    WorkspaceId = space.Id,
                    DisplayName = space.Name
                });
            }

            // The default follows the last reprocess: an explicit "none", then the last-used
            // workspace, then the original when it still exists, and otherwise "none". For
            // example, if the last-used workspace was deleted, FirstOrDefault returns null and a
            // live original is chosen instead.
            ReprocessWorkspaceOption? defaultOption;
            if (metadata.ReprocessUsesNoWorkspace)
            {
                defaultOption = noneOption;
            }
            else if (metadata.LastReprocessWorkspaceId.HasValue)
            {
                defaultOption = options.FirstOrDefault(o =>
                    o.WorkspaceId.HasValue && o.WorkspaceId.Value == metadata.LastReprocessWorkspaceId.Value)
                    ?? (originalOption is { IsMissing: false } ? originalOption : noneOption);
            }
            else
            {
                defaultOption = originalOption is { IsMissing: false } ? originalOption : noneOption;
            }

            Dispatcher.UIThread.Post(() =>
            {
                // The options are discarded if the user has moved to another record while the
                // workspaces were loading, so a stale picker is never shown.
                if (SelectedDetailRecord != recordVm) return;
                ReprocessWorkspaceOptions.Clear();
                foreach (var option in options)
                    ReprocessWorkspaceOptions.Add(option);
                SelectedReprocessWorkspaceOption = defaultOption;
            });
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to load workspaces for reprocess picker"); }
    }

    /// <summary>
    /// The LLM name is resolved only when at least one LLM call is recorded; otherwise the
    /// localized "skipped" text is shown. Both names are assigned after their awaits with no check
    /// that the record is still selected.
    /// </summary>
    private async Task ResolveDrawerModelNamesAsync(TransactionRecordViewModel recordVm)
    {
        var asrModel = await ResolveModelDisplayNameAsync(recordVm.Record.Metadata.AsrModel);
        DrawerAsrModelName = asrModel;

        var llmModel = recordVm.Record.Metadata.LlmCallCount > 0
            ? await ResolveModelDisplayNameAsync(recordVm.Record.Metadata.LlmModel)
            : (Loc?.GetString("history.skipped") ?? "Skipped");
        DrawerLlmModelName = llmModel;
    }

    private BrasaVik.Abstractions.Localization.ILocalizationService? Loc => _loc;

    /// <summary>
    /// Resolution order is: "unknown" for an empty id, then the cache, then the local-model special
    /// case, then the raw id after its last slash.
    /// </summary>
    private async Task<string> ResolveModelDisplayNameAsync(string? modelIdentifier)
    {
        if (string.IsNullOrEmpty(modelIdentifier))
            return "unknown";

        // Build a cache once from DB on first call.
        if (_modelDisplayNameCache == null && _aiProviderService != null)
        {
            // A failure partway through is logged, and the partial or empty cache is still stored,
            // so later calls do not retry the build.
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var providers = await _aiProviderService.GetAllProvidersAsync();
                foreach (var provider in providers)
                {
                    var models = await _aiProviderService.GetModelsAsync(provider.Id);
                    foreach (var model in models)
                        cache[$"{provider.Name}/{model.ModelId}"] = model.DisplayName;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to build model display name cache");
            }
            _modelDisplayNameCache = cache;
        }

        if (_modelDisplayNameCache != null && _modelDisplayNameCache.TryGetValue(modelIdentifier, out var cachedName))
            return cachedName;

        // Special well-known identifier: "Local/LlamaSharp" is a provider name, not a ModelId.
        if (modelIdentifier.Equals("Local/LlamaSharp", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the active local text model from the LLM provider settings. For example, an
            // active model named "M" is shown as "M (Local)", and "Local Model" is shown when
            // there is none or the settings are absent.
            var localTextModel = _llmProviderSettings?.FindActiveLocalTextModel();
            return localTextModel is not null ? localTextModel.DisplayName + " (Local)" : "Local Model";
        }

        // Fallback: show the raw model ID if not found in DB.
        var lastSlash = modelIdentifier.LastIndexOf('/');
        return lastSlash >= 0 ? modelIdentifier[(lastSlash + 1)..] : modelIdentifier;
    }

    [RelayCommand]
    private void OpenDrawer(TransactionRecordViewModel record)
    {
        // Setting the selected record is all that is needed, because the drawer opening and its
        // loaders run in OnSelectedDetailRecordChanged.
        if (record == null) return;
        SelectedDetailRecord = record;
    }

    [RelayCommand]
    private void CloseDrawer()
    {
        SelectedDetailRecord = null;
    }

    /// <summary>
    /// Both lists are borrowed from the shared settings view models, and the text list leaves out
    /// the built-in refinement model.
    /// </summary>
    public ObservableCollection<ModelPickerItem>? AvailableAsrModels => _whisperModelSettings?.AvailableAsrModels;

    public IEnumerable<ModelPickerItem>? AvailableTextModels =>
        _llmProviderSettings?.AvailableTextModels?
            .Where(m => m.ModelId != BrasaVik.Abstractions.Settings.BuiltInRefinement.ModelId);

    public bool IsProTier => _whisperModelSettings?.IsProTier ?? false;
    public bool IsTrialPro => _whisperModelSettings?.IsTrialPro ?? false;

    /// <summary>
    /// A list is rebuilt only when it is null or empty, so lists that are already populated are not
    /// refreshed here.
    /// </summary>
    private async Task EnsureModelListsLoadedAsync()
    {
        if (_whisperModelSettings != null)
        {
            if (_whisperModelSettings.AvailableAsrModels == null || _whisperModelSettings.AvailableAsrModels.Count == 0)
                await _whisperModelSettings.RebuildAvailableAsrModelsAsync();
        }
        if (_llmProviderSettings != null)
        {
            if (_llmProviderSettings.AvailableTextModels == null || _llmProviderSettings.AvailableTextModels.Count == 0)
                await _llmProviderSettings.RebuildAvailableTextModelsAsync();
        }
    }

    /// <summary>
    /// Returns true when no provisioner is registered or FFmpeg is already installed. Otherwise it
    /// prompts from an open SettingsWindow and returns false when there is no such window, no
    /// download descriptor, the user declines, or the download fails.
    /// </summary>
    private async Task<bool> EnsureFfmpegReadyAsync()
    {
        var provisioner = App.Services?.GetService<IFfmpegProvisioner>();
        if (provisioner == null || provisioner.IsInstalled()) return true;

        var owner = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.Windows.OfType<BrasaVik.UI.Views.SettingsWindow>().FirstOrDefault();
        if (owner == null)
        {
            _logger.LogWarning("ffmpeg missing but no SettingsWindow owner to prompt from");
            return false;
        }

        var descriptor = provisioner.GetDownloadDescriptor();
        if (descriptor == null)
        {
            await ConfirmationDialog.ShowAsync(
                owner,
                "FFmpeg required",
                "This step needs FFmpeg, which isn't installed and can't be auto-downloaded on this platform. Install ffmpeg on your PATH and try again.",
                "OK",
                showCancel: false,
                cancelText: "Close");
            return false;
        }

        var proceed = await ConfirmationDialog.ShowAsync(
            owner,
            "FFmpeg required",
            $"Reprocessing audio needs FFmpeg ({descriptor.DisplaySize}, {descriptor.License}, from {descriptor.SourceName}). "
            + "Download it now? It's stored once and reused.",
            "Download",
            showCancel: false,
            cancelText: "Cancel");
        if (!proceed) return false;

        var (success, error) = await FfmpegDownloadDialog.RunAsync(owner, provisioner);
        // A failed download with an empty error message returns false without showing an error
        // dialog.
        if (!success && !string.IsNullOrEmpty(error))
        {
            await ConfirmationDialog.ShowAsync(
                owner,
                "Download failed",
                "FFmpeg could not be downloaded: " + error,
                "OK",
                showCancel: false,
                cancelText: "Close");
        }
        return success;
    }

    /// <summary>
    /// Transcribes the selected record's audio with the chosen model and overwrites the record in
    /// place before saving it through the history service.
    /// </summary>
    [RelayCommand]
    private async Task ReprocessAsrAsync(ModelPickerItem? selectedModel)
    {
        var recordVm = SelectedDetailRecord;
        if (recordVm == null || selectedModel?.ModelId == null) return;

        if (_fileTranscriptionService == null)
        {
            _logger.LogWarning("Cannot reprocess ASR: FileTranscriptionService not available");
            return;
        }

        // The FFmpeg check comes before the busy flag is set, so a declined download leaves the
        // record untouched.
        if (!await EnsureFfmpegReadyAsync()) return;

        recordVm.IsReprocessing = true;
        try
        {
            var audioPath = recordVm.AudioFilePath;
            if (string.IsNullOrEmpty(audioPath) || !System.IO.File.Exists(audioPath))
            {
                _logger.LogWarning("Cannot reprocess ASR: audio file not found at {Path}", audioPath);
                // Returning inside the try still runs the finally block, so the busy flag is
                // cleared even when the audio file is missing.
                return;
            }

            var result = await _fileTranscriptionService.TranscribeFileAsync(
                audioPath, selectedModel.ModelId.Value);

            var updatedRecord = recordVm.Record;
            updatedRecord.RawTranscription = result.TranscribedText;
            // The refined output and LLM metadata are reset because they were derived from the old
            // transcript, so the drawer shows the LLM step as skipped until it is reprocessed.
            updatedRecord.FinalContent = string.Empty;
            updatedRecord.Metadata.LlmCallCount = 0;
            updatedRecord.Metadata.LlmModel = null;
            updatedRecord.Metadata.LlmDurationSeconds = 0;

            // The stored identifier is built from group and display name, not from the model id
            // the cache keys use. When the cache has no such key, the name lookup falls back to
            // the text after the last slash.
            var modelIdentifier = $"{selectedModel.GroupName}/{selectedModel.DisplayName}";
            updatedRecord.Metadata.AsrModel = modelIdentifier;
            updatedRecord.Metadata.AsrDurationSeconds = result.ProcessingTime.TotalSeconds;

            await _historyService.UpdateAsync(updatedRecord);

            Dispatcher.UIThread.Post(() => recordVm.NotifyRecordUpdated());

            _ = ResolveDrawerModelNamesAsync(recordVm);

            _logger.LogInformation("Reprocessed ASR for {Id}: Model={Model}, Duration={Duration:F1}s",
                updatedRecord.Id, modelIdentifier, result.ProcessingTime.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reprocess ASR for {Id}", recordVm.Id);
        }
        finally
        {
            recordVm.IsReprocessing = false;
        }
    }

    [RelayCommand]
    private async Task RetryUploadAsync(TransactionRecordViewModel? recordVm)
    {
        if (recordVm == null) return;
        if (_uploadRetryService == null)
        {
            _logger.LogWarning("Cannot retry upload: IUploadRetryService not available");
            return;
        }
        if (recordVm.Record.Status != TransactionStatus.FailedUpload)
        {
            _logger.LogWarning(
                "RetryUpload called on record {Id} not in FailedUpload state (was {Status})",
                recordVm.Id, recordVm.Record.Status);
            return;
        }

        recordVm.IsReprocessing = true;
        try
        {
            var ok = await _uploadRetryService.RetryAsync(recordVm.Record);
            Dispatcher.UIThread.Post(() => recordVm.NotifyRecordUpdated());
            _logger.LogInformation("Retry upload result for {Id}: success={Ok}", recordVm.Id, ok);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RetryUpload threw for {Id}", recordVm.Id);
        }
        finally
        {
            recordVm.IsReprocessing = false;
        }
    }

    [RelayCommand]
    private async Task ReprocessLlmAsync(ModelPickerItem? selectedModel)
    {
        var recordVm = SelectedDetailRecord;
        // CanReprocess is checked before the service and model checks, so an ineligible record
        // returns without a log entry.
        if (recordVm == null || !recordVm.CanReprocess) return;
        if (_llmRefinementService == null || selectedModel?.ModelId == null)
        {
            _logger.LogWarning("Cannot reprocess LLM: service or model not available");
            return;
        }

        var modelIdentifier = $"{selectedModel.GroupName}/{selectedModel.DisplayName}";
        recordVm.IsReprocessing = true;
        try
        {
            var record = recordVm.Record;
            var metadata = record.Metadata;

            var settings = await _settingsService.LoadAsync();
            string? workspacePrompt = null;
            string? workspaceContent = null;

            // Explicit selection overrides the detection-based default. "None"
            // means no workspace. A real workspace — whether
            // original/matched or manually picked — resolves its prompt + content.
            Guid? reprocessWorkspaceId = null;
            var explicitWorkspaceSelection = SelectedReprocessWorkspaceOption;
            if (_workspaceService != null)
            {
                if (explicitWorkspaceSelection != null)
                {
                    // A deleted-workspace option also has a null WorkspaceId, so choosing it runs
                    // with no workspace, just like "none".
                    if (!explicitWorkspaceSelection.IsNone)
                        reprocessWorkspaceId = explicitWorkspaceSelection.WorkspaceId;
                }
                else if (metadata.MatchedWorkspaceId.HasValue)
                {
                    reprocessWorkspaceId = metadata.MatchedWorkspaceId.Value;
                }
                else if (!string.IsNullOrEmpty(metadata.MatchedWorkspaceName))
                {
                    var ws = await FindWorkspaceByNameAsync(metadata.MatchedWorkspaceName);
                    reprocessWorkspaceId = ws?.Id;
                }
            }

            // The workspace id can be non-null only when the workspace service exists, so the
            // dereferences below are reached only with a service present.
            if (reprocessWorkspaceId != null)
            {
                workspaceContent = await _workspaceService.GetWorkspaceContentForInjectionAsync(
                    reprocessWorkspaceId.Value, settings.Workspaces.MaxContentCharacters);
                var ws = await _workspaceService.GetWorkspaceAsync(reprocessWorkspaceId.Value);
                workspacePrompt = ws?.SystemPrompt;
            }

            // Fetch dictionary trigger→replacement pairs so the refinement sees
            // the user's known terms. Honors the Personal Dictionary toggle;
            // failures fall back to no entries.
            IReadOnlyList<string>? reprocessEntryHints = null;
            if (_dictionaryService != null && settings.PersonalDictionaryEnabled)
            {
                try
                {
                    var dictionaryEntries = await _dictionaryService.GetEntriesAsync();
                    var pairs = dictionaryEntries
                        .Where(e => e.IsEnabled && !e.IsSnippet)
                        .Select(e => e.Trigger + " → " + e.Replacement)
                        .ToList();
                    // An empty list is turned into null, so the refinement context gets no hints
                    // rather than an empty list.
                    if (pairs.Count > 0)
                        reprocessEntryHints = pairs;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load dictionary hints for reprocessing");
                }
            }

            var context = new RefinementContext(
                ActiveAppName: metadata.ActiveAppName,
                SelectedText: string.Empty,
                WindowTitle: metadata.WindowTitle,
                DictionaryHints: reprocessEntryHints,
                OverrideModelId: selectedModel.ModelId,
                WorkspaceSystemPrompt: workspacePrompt,
                WorkspaceData: workspaceContent);

            var result = await _llmRefinementService.RefineAsync(
                record.RawTranscription, context);

            record.FinalContent = result.RefinedText;
            // The count is incremented rather than set, so it records how many refinements this
            // record has had since the last ASR reprocess reset it.
            metadata.LlmCallCount++;
            metadata.LlmDurationSeconds = result.ProcessingTime.TotalSeconds;
            metadata.LlmModel = modelIdentifier;
            // These two fields feed the default picker choice on the next open. For example,
            // picking the deleted original stores a null id and false, so next time the default
            // falls to "none" because that original is missing.
            metadata.LastReprocessWorkspaceId = reprocessWorkspaceId;
            metadata.ReprocessUsesNoWorkspace = explicitWorkspaceSelection?.IsNone ?? false;

            await _historyService.UpdateAsync(record);

            Dispatcher.UIThread.Post(() => recordVm.NotifyRecordUpdated());

            _ = ResolveDrawerModelNamesAsync(recordVm);

            _logger.LogInformation("Reprocessed LLM for {Id}: Model={Model}, Duration={Duration:F1}s",
                record.Id, modelIdentifier, result.ProcessingTime.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reprocess LLM for {Id}", recordVm.Id);
        }
        finally
        {
            recordVm.IsReprocessing = false;
        }
    }

    [RelayCommand]
    private async Task CopyPromptAsync()
    {
        var recordVm = SelectedDetailRecord;
        if (recordVm is null) return;
        // Without a clipboard delegate there is nowhere to copy to, so the method returns before
        // doing any loading.
        if (TransactionRecordViewModel.CopyToClipboard is null) return;

        try
        {
            var record = recordVm.Record;
            var metadata = record.Metadata;

            var settings = await _settingsService.LoadAsync();

            string? workspacePrompt = null;
            string? workspaceContent = null;
            if (_workspaceService is not null)
            {
                Guid? workspaceId = null;
                if (metadata.MatchedWorkspaceId.HasValue)
                    workspaceId = metadata.MatchedWorkspaceId.Value;
                else if (!string.IsNullOrEmpty(metadata.MatchedWorkspaceName))
                {
                    var ws = await FindWorkspaceByNameAsync(metadata.MatchedWorkspaceName);
                    workspaceId = ws?.Id;
                }

                if (workspaceId.HasValue)
                {
                    workspaceContent = await _workspaceService.GetWorkspaceContentForInjectionAsync(
                        workspaceId.Value, settings.Workspaces.MaxContentCharacters);
                    var ws = await _workspaceService.GetWorkspaceAsync(workspaceId.Value);
                    workspacePrompt = ws?.SystemPrompt;
                }
            }

            string systemPrompt;
            string userPrompt;
            // Command mode uses a fixed placeholder for the selected text because that text is not
            // stored on the record.
            if (metadata.WasCommandMode)
            {
                systemPrompt = RefinementPrompts.CommandModePrompt;
                userPrompt = RefinementPrompts.BuildCommandModeUserMessage(
                    transcription: record.RawTranscription,
                    selectedText: "<SELECTED TEXT NOT PERSISTED — replace with the text you want the command applied to>",
                    workspaceContent: workspaceContent);
            }
            else
            {
                IReadOnlyList<string>? dictionaryHints = null;
                if (_dictionaryService is not null && settings.PersonalDictionaryEnabled)
                {
                    try
                    {
                        var entries = await _dictionaryService.GetEntriesAsync();
                        var pairs = entries
                            .Where(e => e.IsEnabled && !e.IsSnippet)
                            .Select(e => e.Trigger + " → " + e.Replacement)
                            .ToList();
                        if (pairs.Count > 0) dictionaryHints = pairs;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to load dictionary hints for prompt copy");
                    }
                }

                var context = new RefinementContext(
                    ActiveAppName: metadata.ActiveAppName,
                    SelectedText: string.Empty,
                    WindowTitle: metadata.WindowTitle,
                    OutputMode: OutputMode.Prose,
                    DictionaryHints: dictionaryHints,
                    WorkspaceData: workspaceContent,
                    WorkspaceSystemPrompt: workspacePrompt);

                // The system prompt is assembled as the base prompt, then the tone instruction for
                // the recorded app, then the workspace prompt, each on its own line when present.
                var resolver = new TonePresetResolver();
                var toneInstruction = resolver.ResolveToneInstruction(context.ActiveAppName, settings.TonePresets);

                systemPrompt = RefinementPrompts.SystemPrompt;
                if (!string.IsNullOrEmpty(toneInstruction))
                    systemPrompt += "\n" + toneInstruction;
                if (!string.IsNullOrWhiteSpace(context.WorkspaceSystemPrompt))
                    systemPrompt += "\n" + context.WorkspaceSystemPrompt;

                userPrompt = RefinementPrompts.BuildUserMessage(record.RawTranscription, context);
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("──────────── SYSTEM ────────────");
            sb.AppendLine(systemPrompt);
            sb.AppendLine();
            sb.AppendLine("──────────── USER ────────────");
            sb.Append(userPrompt);

            await TransactionRecordViewModel.CopyToClipboard(sb.ToString());
            _logger.LogInformation("Copied reconstructed prompt to clipboard for record {Id} (mode={Mode})",
                record.Id, metadata.WasCommandMode ? "command" : "refinement");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy prompt to clipboard");
        }
    }

    /// <summary>
    /// Reloads only while the page is visible, since a hidden page has already been unloaded and
    /// will load again when shown.
    /// </summary>
    private void OnRecordSaved()
    {
        if (IsVisible)
            Dispatcher.UIThread.Post(() => LoadAsync());
    }

    private void OnHistoryCleared()
    {
        // Resets every list, count and page together on the UI thread. Clearing SearchText also
        // runs ApplyFilter, which clears the already-empty filtered list a second time.
        Dispatcher.UIThread.Post(() =>
        {
            Records.Clear();
            FilteredRecords.Clear();
            _recordingRows.Clear();
            TotalCount = 0;
            TotalPages = 1;
            CurrentPage = 1;
            SearchText = string.Empty;
            RefreshMergedItems();
        });
    }

    /// <summary>
    /// Checked by OnImportCompleted, whose callback can arrive after the page has been disposed.
    /// </summary>
    private bool _disposed;

    public void Dispose()
    {
        _disposed = true;
        _historyService.RecordSaved -= OnRecordSaved;
        _historyService.HistoryCleared -= OnHistoryCleared;
        if (_recordingHistory != null)
            _recordingHistory.RecordingsChanged -= OnRecordingsChanged;
        SelectedViewer?.Dispose();
    }

    /// <summary>
    /// Filters only the current page in Records, so a search finds matches among the loaded 20
    /// records and not the whole history.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredRecords.Clear();
        var query = SearchText.Trim();

        foreach (var record in Records)
        {
            if (string.IsNullOrEmpty(query) || MatchesSearch(record, query))
                FilteredRecords.Add(record);
        }
        RefreshMergedItems();
    }

    /// <summary>
    /// FinalContent and RawTranscription are matched directly, while the app name, window title and
    /// workspace name are null-checked first; every match ignores case.
    /// </summary>
    private static bool MatchesSearch(TransactionRecordViewModel record, string query)
    {
        return record.FinalContent.Contains(query, StringComparison.OrdinalIgnoreCase)
            || record.RawTranscription.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (record.AppName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (record.WindowTitle?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (record.MatchedWorkspaceName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            TotalCount = await _historyService.GetTotalCountAsync();
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));

            // Clamp current page if records were deleted
            if (CurrentPage > TotalPages)
                CurrentPage = TotalPages;

            await LoadPageAsync(CurrentPage);
            await LoadRecordingsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load transaction history");
        }
    }

    /// <summary>
    /// The page number maps to a skip offset, for example page 3 skips 40 records. Records is
    /// replaced and the filter is re-applied, so search and merge reflect the new page.
    /// </summary>
    private async Task LoadPageAsync(int page)
    {
        var skip = (page - 1) * PageSize;
        var records = await _historyService.GetRecentAsync(PageSize, skip);

        Records.Clear();
        foreach (var record in records)
        {
            Records.Add(new TransactionRecordViewModel(record));
        }

        CurrentPage = page;
        ApplyFilter();
    }

    [RelayCommand]
    private async Task GoToNextPageAsync()
    {
        // The HasNextPage and HasPreviousPage guards keep the page within 1..TotalPages; load
        // errors are logged and leave the current page shown.
        if (!HasNextPage) return;
        try { await LoadPageAsync(CurrentPage + 1); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to load next page"); }
    }

    [RelayCommand]
    private async Task GoToPreviousPageAsync()
    {
        if (!HasPreviousPage) return;
        try { await LoadPageAsync(CurrentPage - 1); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to load previous page"); }
    }

    /// <summary>
    /// Clears the rows and page state but leaves TotalCount as it was.
    /// </summary>
    private void Unload()
    {
        Records.Clear();
        FilteredRecords.Clear();
        _recordingRows.Clear();
        CurrentPage = 1;
        TotalPages = 1;
        SearchText = string.Empty;
        RefreshMergedItems();
    }

    [RelayCommand]
    private async Task DeleteRecordAsync(TransactionRecordViewModel? record)
    {
        if (record == null) return;

        // When the view has not set ConfirmAsync, the record is deleted without asking.
        if (ConfirmAsync != null)
        {
            var confirmed = await ConfirmAsync(
                _loc.GetString("dialog.history.deleteRecord.title"),
                _loc.GetString("dialog.history.deleteRecord.message"));
            if (!confirmed) return;
        }

        try
        {
            await _historyService.DeleteAsync(record.Id);
            if (SelectedDetailRecord?.Id == record.Id)
                CloseDrawer();
            // The count is decremented locally instead of re-queried. For example, with 41 records
            // and page 3 showing one item, deleting it gives 40 records, 2 pages, and a reload of
            // page 2.
            TotalCount--;
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            await LoadPageAsync(CurrentPage);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete transaction record");
        }
    }

    /// <summary>
    /// Loads every workspace and returns the first whose name matches case-insensitively, or null
    /// when there is none or no workspace service.
    /// </summary>
    private async Task<Workspace?> FindWorkspaceByNameAsync(string workspaceName)
    {
        if (_workspaceService == null) return null;
        var spaces = await _workspaceService.GetAllWorkspacesAsync();
        return spaces.FirstOrDefault(s =>
            string.Equals(s.Name, workspaceName, StringComparison.OrdinalIgnoreCase));
    }
}
