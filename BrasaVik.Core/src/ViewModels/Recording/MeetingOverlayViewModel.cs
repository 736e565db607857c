/*
 * Drives a meeting-capture overlay by turning a recording session manager's events and the user's
 * choices into bindable properties. InitializeAsync fills the workspace, language and model lists
 * and preselects defaults; StartAsync packs the current selections into MeetingStartOptions for
 * the manager. Manager callbacks go through _dispatch before they touch properties, so bound UI
 * sees changes on the dispatcher's thread. State changes set the Ready, Recording and Processing
 * flags and start or stop an elapsed-time clock. Reaching Completed with a session id raises
 * OpenViewerRequested. Dispose detaches every manager handler and releases the timer.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Transcription;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace BrasaVik.Core.ViewModels.Recording;

/// <summary>
/// ViewModel for the collapsed-circle meeting capture overlay (diarization toggle,
/// status/progress, meeting states).
/// </summary>
public sealed partial class MeetingOverlayViewModel : ObservableObject, IDisposable
{
    private readonly IRecordingSessionManager _manager;
    private readonly IWorkspaceService _workspaces;
    private readonly IWhisperModelManager _whisperModels;
    private readonly ISettingsService _settings;
    private readonly IPreferredLanguageService _preferredLanguages;
    private readonly ILogger<MeetingOverlayViewModel> _logger;
    /// <summary>
    /// Runs each manager callback and timer tick. The default runs the action inline on whichever
    /// thread raised it, so a UI host should pass its dispatcher's post method.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Only refreshes ElapsedDisplay; the elapsed time itself comes from _stopwatch, so irregular
    /// ticks never skew the shown value.
    /// </summary>
    private readonly Timer _elapsedTimer;
    private readonly Stopwatch _stopwatch = new();
    private bool _disposed;

    public MeetingOverlayViewModel(
        IRecordingSessionManager manager,
        IWorkspaceService workspaces,
        IWhisperModelManager whisperModels,
        ISettingsService settings,
        IPreferredLanguageService preferredLanguages,
        ILogger<MeetingOverlayViewModel> logger,
        Action<Action>? dispatch = null)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _workspaces = workspaces ?? throw new ArgumentNullException(nameof(workspaces));
        _whisperModels = whisperModels ?? throw new ArgumentNullException(nameof(whisperModels));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _preferredLanguages = preferredLanguages ?? throw new ArgumentNullException(nameof(preferredLanguages));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dispatch = dispatch ?? (a => a());

        // With 500 ms ticks, the m:ss text lags the real time by at most half a second.
        // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handler
        // goes through _dispatch.
        _elapsedTimer = new Timer(500) { AutoReset = true };
        _elapsedTimer.Elapsed += (_, _) => _dispatch(UpdateElapsed);

        _manager.StateChanged += OnStateChanged;
        _manager.MicLevel += OnMicLevel;
        _manager.SystemLevel += OnSystemLevel;
        _manager.PartialTextUpdated += OnPartialText;
        // Seeds the flags from the manager's current state, so a view model created during a
        // running session starts out consistent.
        UpdatePhaseFlags(_manager.State);
    }

    // ---------- configuration (populated on open) ----------

    [ObservableProperty] private WorkspaceOption? _selectedWorkspace;
    [ObservableProperty] private ModelOption? _selectedModel;
    [ObservableProperty] private LanguageOption? _selectedLanguage;
    public ObservableCollection<WorkspaceOption> Workspaces { get; } = [];
    public ObservableCollection<ModelOption> AvailableModels { get; } = [];
    public ObservableCollection<LanguageOption> Languages { get; } = [];

    [ObservableProperty] private bool _diarizationEnabled = true;

    /// <summary>Resolved language code for the next session ("auto", "en", …) (SC-017).</summary>
    public string? Language => SelectedLanguage?.Code ?? "auto"; // empty list until configured → auto

    // ---------- live state ----------

    [ObservableProperty] private string _elapsedDisplay = "0:00";
    [ObservableProperty] private float _micLevel;
    [ObservableProperty] private float _systemLevel;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasPartial))] private string _partialText = string.Empty;
    [ObservableProperty] private bool _isMicOnly;
    [ObservableProperty] private bool _isReady = true;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string? _errorMessage;

    public bool HasPartial => !string.IsNullOrWhiteSpace(PartialText);

    /// <summary>Raised on the UI thread when processing completes; payload = the new Meeting session id.</summary>
    public event Action<Guid>? OpenViewerRequested;

    /// <summary>Loads workspaces and models. Call when the overlay opens.</summary>
    public async Task InitializeAsync()
    {
        Workspaces.Clear();
        Workspaces.Add(new WorkspaceOption(null, "Global only"));
        // ConfigureAwait(true) resumes on the captured context, because the bound collections are
        // changed after each await.
        var ws = await _workspaces.GetAllWorkspacesAsync().ConfigureAwait(true);
        foreach (var w in ws)
        {
            Workspaces.Add(new WorkspaceOption(w.Id, w.Name));
        }
        SelectedWorkspace = Workspaces[0];

        await LoadLanguagesAsync().ConfigureAwait(true);
        await LoadModelsAsync().ConfigureAwait(true);
    }

    /// <summary>Preferred-language dropdown with the default preselected / "Auto" (SC-017).</summary>
    private async Task LoadLanguagesAsync()
    {
        Languages.Clear();
        Languages.Add(LanguageOption.Auto);
        var prefs = await _preferredLanguages.GetAllAsync().ConfigureAwait(true);
        foreach (var p in prefs)
        {
            Languages.Add(new LanguageOption(p.Code, p.DisplayName));
        }
        // For example, with prefs [en, de (default)], Languages becomes [Auto, en, de] and de is
        // selected. If no preference is marked default, or its code matches no entry
        // case-insensitively, Auto at index 0 is selected.
        var defaultCode = prefs.FirstOrDefault(p => p.IsDefault)?.Code;
        SelectedLanguage = defaultCode is null
            ? Languages[0]
            : Languages.FirstOrDefault(l => string.Equals(l.Code, defaultCode, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];
    }

    private async Task LoadModelsAsync()
    {
        AvailableModels.Clear();
        foreach (var m in await _whisperModels.GetAvailableModelsAsync().ConfigureAwait(true))
        {
            // Models whose Id does not parse as a WhisperModelSize (ignoring case) are skipped, so
            // every listed option has a local size to download.
            if (Enum.TryParse<WhisperModelSize>(m.Id, ignoreCase: true, out var size))
            {
                AvailableModels.Add(new ModelOption(size, m.DisplayName,
                    DeterministicModelId.ForWhisper(m.Id), m.IsDownloaded, IsCloud: false, m.SizeBytes));
            }
        }
        var settings = await _settings.LoadAsync().ConfigureAwait(true);
        var active = LongFormModelResolver.ResolveActive(settings);
        // If the resolved size is not in the list, the first model is selected. If the list is
        // empty, SelectedModel becomes null, and StartAsync then passes a null model id.
        SelectedModel = AvailableModels.FirstOrDefault(m => m.Size == active) ?? AvailableModels.FirstOrDefault();
    }

    /// <summary>
    /// Downloads the local model backing the requested model entry, marking that
    /// entry <c>IsDownloaded</c> on success.
    /// </summary>
    public async Task<bool> DownloadModelAsync(Guid modelId, IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only non-cloud entries can match, so a cloud id returns false just like an unknown id.
        int index = -1;
        for (var i = 0; i < AvailableModels.Count; i++)
        {
            if (AvailableModels[i].Id == modelId && !AvailableModels[i].IsCloud) { index = i; break; }
        }
        if (index < 0)
        {
            return false;
        }
        var entry = AvailableModels[index];
        // An entry that is already downloaded returns true without calling the manager.
        if (entry.IsDownloaded)
        {
            return true;
        }

        // Failures and cancellation propagate from here, so the entry keeps IsDownloaded false and
        // the method does not return.
        await _whisperModels.DownloadModelAsync(entry.Size, progress, cancellationToken).ConfigureAwait(true);
        var refreshed = entry with { IsDownloaded = true };
        // Replacing the list item raises a collection Replace notification, so bound lists show
        // the new flag. The old record is unchanged, which is why SelectedModel must be swapped
        // separately below.
        AvailableModels[index] = refreshed;
        if (SelectedModel?.Id == modelId)
        {
            SelectedModel = refreshed;
        }
        return true;
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // Clears the previous failure text before a new attempt. A Failed state later sets it
        // again.
        ErrorMessage = null;
        var options = new MeetingStartOptions(
            SelectedWorkspace?.Id,
            DiarizationEnabled,
            Language,
            SelectedModel?.Id);
        await _manager.StartMeetingAsync(options).ConfigureAwait(true);
        // Mic-only mode = system loopback unavailable (FR-010fs / US-022 / SC-306)
        IsMicOnly = !_manager.SystemAudioAvailable;
    }

    [RelayCommand]
    private Task StopAsync() => _manager.StopMeetingAsync();

    [RelayCommand]
    private Task CancelAsync() => _manager.CancelMeetingAsync();

    private void OnStateChanged(object? sender, MeetingStateChangedEventArgs e)
    {
        _dispatch(() =>
        {
            UpdatePhaseFlags(e.State);
            switch (e.State)
            {
                case MeetingState.Recording:
                    // Restart zeroes the stopwatch, so each recording counts from 0:00 rather than
                    // adding to an earlier session's time.
                    _stopwatch.Restart();
                    ElapsedDisplay = "0:00";
                    _elapsedTimer.Start();
                    break;
                case MeetingState.Completed:
                    StopTimer();
                    // A Completed event without a SessionId only stops the timer and opens no
                    // viewer.
                    if (e.SessionId is { } sessionId)
                    {
                        // open the viewer on Completed
                        OpenViewerRequested?.Invoke(sessionId);
                    }
                    break;
                case MeetingState.Failed:
                    StopTimer();
                    // Uses a generic message when the event carries no error text.
                    ErrorMessage = e.Error ?? "The meeting recording failed.";
                    break;
                case MeetingState.Idle:
                case MeetingState.Canceled:
                    // Idle and Canceled only stop the clock, and ElapsedDisplay keeps its last
                    // value.
                    StopTimer();
                    break;
            }
        });
    }

    /// <summary>
    /// Recording and Processing are exclusive with each other and with IsReady. Any state not named
    /// in these checks leaves all three flags false.
    /// </summary>
    private void UpdatePhaseFlags(MeetingState state)
    {
        IsRecording = state == MeetingState.Recording;
        IsProcessing = state == MeetingState.Processing;
        IsReady = state is MeetingState.Idle or MeetingState.Completed or MeetingState.Failed or MeetingState.Canceled;
    }

    private void OnMicLevel(object? sender, float level) => _dispatch(() => MicLevel = level);
    private void OnSystemLevel(object? sender, float level) => _dispatch(() => SystemLevel = level);
    private void OnPartialText(object? sender, string text) => _dispatch(() => PartialText = text);

    private void UpdateElapsed()
    {
        var t = _stopwatch.Elapsed;
        // Minutes come from TotalMinutes truncated and are not wrapped at 60. For example, 125 s
        // shows "2:05" and 3700 s shows "61:40".
        ElapsedDisplay = $"{(int)t.TotalMinutes}:{t.Seconds:D2}";
    }

    private void StopTimer()
    {
        // Stopping the stopwatch as well freezes Elapsed, so a tick already queued by the
        // dispatcher still shows the final time.
        _elapsedTimer.Stop();
        _stopwatch.Stop();
    }

    public void Dispose()
    {
        // The guard makes repeated Dispose calls harmless and prevents detaching or disposing
        // twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Detaching stops the manager from calling into this instance after disposal, and stops
        // the manager's event lists from keeping it reachable.
        _manager.StateChanged -= OnStateChanged;
        _manager.MicLevel -= OnMicLevel;
        _manager.SystemLevel -= OnSystemLevel;
        _manager.PartialTextUpdated -= OnPartialText;
        _elapsedTimer.Stop();
        _elapsedTimer.Dispose();
    }
}
