/*
 * Backs the recordings settings page by holding editable copies of the keep-audio,
 * speaker-diarization and retention settings, plus read-only state for system audio capture and
 * the diarization model. Stored values flow through ApplyFrom into the observable properties, and
 * TakeSnapshot records them so that IsDirty can compare edits against the last loaded or saved
 * state. SavePageAsync writes the edits back and takes a new snapshot, while CancelPageAsync
 * restores the snapshot after an optional confirmation. The constructor seeds defaults from a
 * fresh RecordingSettings, and LoadAsync replaces them with stored values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.UI.Services;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class RecordingsSettingsViewModel : ViewModelBase, ISettingsPage
{
    private readonly ISettingsService _settings;
    private readonly IRecordingHistoryService _history;
    private readonly IDiarizationModelManager _diarizationModels;
    private readonly ISystemAudioCaptureService _systemAudio;
    private readonly IPermissionCheckService _permissions;
    private readonly ILocalizationService _loc;
    private readonly ILogger<RecordingsSettingsViewModel> _logger;

    public RecordingsSettingsViewModel(
        ISettingsService settings,
        IRecordingHistoryService history,
        IDiarizationModelManager diarizationModels,
        ISystemAudioCaptureService systemAudio,
        IPermissionCheckService permissions,
        ILocalizationService loc,
        ILogger<RecordingsSettingsViewModel> logger)
    {
        _settings = settings;
        _history = history;
        _diarizationModels = diarizationModels;
        _systemAudio = systemAudio;
        _permissions = permissions;
        _loc = loc;
        _logger = logger;

        // These are read here so the page has values before LoadAsync, which reads them again.
        SystemAudioAvailable = systemAudio.IsAvailable;
        IsDiarizationModelDownloaded = diarizationModels.IsModelDownloaded();

        // ApplyFrom and RevertToSnapshot fall back to the first entry, Forever, when a stored
        // retention has no matching option, so the order of this list matters.
        RetentionOptions = new[]
        {
            new RetentionOption(HistoryRetention.Forever, _loc.GetString("settings.recordings.retention.keepForever")),
            new RetentionOption(HistoryRetention.OneWeek, _loc.GetString("settings.general.retention.oneWeek")),
            new RetentionOption(HistoryRetention.OneMonth, _loc.GetString("settings.general.retention.oneMonth")),
            new RetentionOption(HistoryRetention.ThreeMonths, _loc.GetString("settings.general.retention.threeMonths")),
            new RetentionOption(HistoryRetention.SixMonths, _loc.GetString("settings.general.retention.sixMonths")),
            new RetentionOption(HistoryRetention.OneYear, _loc.GetString("settings.general.retention.oneYear")),
        };

        // RetentionOptions must already exist because ApplyFrom looks the selection up in it. The
        // snapshot taken next makes IsDirty start out false.
        ApplyFrom(new RecordingSettings());
        TakeSnapshot();
    }

    public IReadOnlyList<RetentionOption> RetentionOptions { get; }
    public long DiarizationModelSizeBytes => _diarizationModels.ModelSizeBytes;

    [ObservableProperty]
    private bool _keepAudio;

    [ObservableProperty]
    private RetentionOption _selectedRetention = null!;

    [ObservableProperty]
    private bool _diarizationEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SystemAudioNeedsPermission), nameof(SystemAudioReady))]
    private bool _systemAudioAvailable;

    /// <summary>
    /// Because this defaults to true, SystemAudioNeedsPermission stays false until LoadAsync
    /// queries the real permission.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SystemAudioNeedsPermission), nameof(SystemAudioReady))]
    private bool _systemAudioPermissionGranted = true;

    public bool SystemAudioNeedsPermission => SystemAudioAvailable && !SystemAudioPermissionGranted;
    public bool SystemAudioReady => SystemAudioAvailable && SystemAudioPermissionGranted;

    [RelayCommand]
    private async Task RequestSystemAudioPermissionAsync()
    {
        // The request's own outcome is not read. Permission is queried again afterwards, and that
        // answer sets both the flag and the status message.
        await _permissions.RequestScreenRecordingPermissionAsync().ConfigureAwait(true);
        var granted = await _permissions.HasScreenRecordingPermissionAsync().ConfigureAwait(true);
        SystemAudioPermissionGranted = granted;
        PageStatusMessage = granted
            ? _loc.GetString("settings.recordings.permissionGranted")
            : _loc.GetString("settings.recordings.permissionNeeded");
    }

    [ObservableProperty]
    private bool _isDiarizationModelDownloaded;

    [ObservableProperty]
    private bool _isDownloadingModel;

    [ObservableProperty]
    private double _downloadProgress;

    /// <summary>
    /// Whether the processing controls are available; always false in this build.
    /// </summary>
    public bool PlatformProcessingAvailable => false;

    [ObservableProperty]
    private string _pageStatusMessage = string.Empty;

    /// <summary>Set by the panel: asks the host to confirm discarding unsaved
    /// changes; returns true when the user chooses to discard.</summary>
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    private RecordingSettings _snapshot = new();

    /// <summary>
    /// A null selection counts as Forever, the same as in TakeSnapshot and SavePageAsync. For
    /// example, if the snapshot has KeepAudio false and the user ticks it, IsDirty is true until a
    /// save or a revert.
    /// </summary>
    public bool IsDirty => KeepAudio != _snapshot.KeepAudio || DiarizationEnabled != _snapshot.DiarizationEnabled
        || (SelectedRetention?.Value ?? HistoryRetention.Forever) != _snapshot.RecordingRetention;

    /// <summary>Not used: this page saves its own slice in SavePageAsync.</summary>
    public Func<Task>? PersistAsync { get; set; }

    public async Task LoadAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the property changes below
        // raise their notifications there.
        var settings = await _settings.LoadAsync().ConfigureAwait(true);
        ApplyFrom(settings.Recording);
        SystemAudioAvailable = _systemAudio.IsAvailable;
        SystemAudioPermissionGranted = await _permissions.HasScreenRecordingPermissionAsync().ConfigureAwait(true);
        IsDiarizationModelDownloaded = _diarizationModels.IsModelDownloaded();
        TakeSnapshot();
    }

    private void ApplyFrom(RecordingSettings r)
    {
        KeepAudio = r.KeepAudio;
        DiarizationEnabled = r.DiarizationEnabled;
        // A retention value with no matching option maps to RetentionOptions[0], so
        // SelectedRetention is non-null afterwards while the list has entries.
        SelectedRetention = RetentionOptions.FirstOrDefault(o => o.Value == r.RecordingRetention)
            ?? RetentionOptions[0];
    }

    public void TakeSnapshot()
    {
        _snapshot = new RecordingSettings
        {
            KeepAudio = KeepAudio,
            DiarizationEnabled = DiarizationEnabled,
            RecordingRetention = SelectedRetention?.Value ?? HistoryRetention.Forever,
        };
        // Replacing the snapshot goes through no observable setter, so the change notification for
        // IsDirty is raised by hand.
        OnPropertyChanged(nameof(IsDirty));
    }

    public void RevertToSnapshot()
    {
        KeepAudio = _snapshot.KeepAudio;
        DiarizationEnabled = _snapshot.DiarizationEnabled;
        SelectedRetention = RetentionOptions.FirstOrDefault(o => o.Value == _snapshot.RecordingRetention)
            ?? RetentionOptions[0];
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// IsDirty is computed, so each of the three tracked properties re-raises it. The system-audio
    /// and download properties do not affect it.
    /// </summary>
    partial void OnKeepAudioChanged(bool value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSelectedRetentionChanged(RetentionOption value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnDiarizationEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    [RelayCommand]
    private async Task SavePageAsync()
    {
        // The full settings object is reloaded and only its Recording slice is overwritten, so
        // other sections are saved as they were loaded.
        var settings = await _settings.LoadAsync().ConfigureAwait(true);
        settings.Recording.KeepAudio = KeepAudio;
        settings.Recording.DiarizationEnabled = DiarizationEnabled;
        settings.Recording.RecordingRetention = SelectedRetention?.Value ?? HistoryRetention.Forever;

        await _settings.SaveAsync(settings, "User").ConfigureAwait(true);
        // This runs only after SaveAsync returns. If the save throws, the history service, the
        // snapshot and the toast are all left unchanged.
        _history.RetentionDays = settings.Recording.RecordingRetention.ToDays();
        TakeSnapshot();
        ShowSuccessToast(_loc.GetString("settings.recordings.toast.saved"));
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task CancelPageAsync()
    {
        // There is nothing to revert when the page is clean, so no confirmation is asked for.
        if (!IsDirty)
            return;
        // Without a callback the page reverts directly. With one, a false answer keeps the edits.
        if (ConfirmDiscardAction is not null && !await ConfirmDiscardAction().ConfigureAwait(true))
            return;
        RevertToSnapshot();
    }

    [RelayCommand(CanExecute = nameof(CanDownloadModel))]
    private async Task DownloadDiarizationModelAsync()
    {
        // CanDownloadModel reads this flag, so raising it and notifying disables the command and
        // blocks a second concurrent download.
        IsDownloadingModel = true;
        DownloadProgress = 0;
        DownloadDiarizationModelCommand.NotifyCanExecuteChanged();
        try
        {
            // A Progress instance created here posts reports to the current synchronization
            // context. Each reported value is copied into DownloadProgress unchanged.
            var progress = new Progress<float>(p => DownloadProgress = p);
            await _diarizationModels.DownloadModelAsync(progress, CancellationToken.None).ConfigureAwait(true);
            // Presence is checked again rather than assumed from the call completing. A completed
            // call that leaves no model produces the warning toast.
            IsDiarizationModelDownloaded = _diarizationModels.IsModelDownloaded();
            if (IsDiarizationModelDownloaded)
                ShowSuccessToast(_loc.GetString("settings.recordings.toast.modelReady"));
            else
                ShowToast(_loc.GetString("settings.recordings.toast.downloadIncomplete"), ToastSeverity.Warning);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown as an error toast, and it is not rethrown to the
            // command.
            _logger.LogWarning(ex, "Diarization model download failed");
            ShowErrorToast(_loc.GetString("settings.recordings.toast.downloadFailed"));
        }
        finally
        {
            // This runs on every outcome. After a successful download the command stays disabled,
            // because IsDiarizationModelDownloaded is now true.
            IsDownloadingModel = false;
            DownloadDiarizationModelCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanDownloadModel() => !IsDownloadingModel && !IsDiarizationModelDownloaded;
}
