/*
 * Holds the state of one dictation overlay session and exposes it to a view as bindable
 * properties. The session state moves through Ready, Listening, Processing, Done and Error, and
 * each change updates the derived flags, the status text and a delayed "long preparing" flag. Two
 * dispatcher timers, started by Start and stopped by Stop, update the elapsed time and redraw the
 * waveform from the latest audio level. The workspace and language pickers tell a system ("smart")
 * pick apart from a manual one by raising suppression flags around each programmatic change. A URL
 * match that arrives before the workspaces load is kept and applied once LoadAvailableWorkspaces
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.ViewModels;

public partial class ListeningOverlayViewModel : ViewModelBase
{
    /// <summary>
    /// Restarted by Start; the duration timer reads it every 100 ms.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    private readonly DispatcherTimer _durationTimer;
    private readonly DispatcherTimer _waveformTimer;
    /// <summary>
    /// The latest raw level from UpdateAudioLevel; UpdateWaveformBars moves _smoothedLevel toward
    /// it on each waveform tick.
    /// </summary>
    private float _currentLevel;
    private float _smoothedLevel;

    // MARK: - Observable Properties

    [ObservableProperty] private OverlayState _currentState = OverlayState.Ready;
    [ObservableProperty] private string _stateText = "Preparing...";
    [ObservableProperty] private string _elapsedTimeText = "0:00";
    [ObservableProperty] private string _resultText = string.Empty;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _isCopyMode;
    [ObservableProperty] private string _copyableText = string.Empty;
    [ObservableProperty] private bool _isCopied;
    [ObservableProperty] private bool _hasLiveTranscription;
    [ObservableProperty] private OverlayStyle _overlayStyle = OverlayStyle.Classic;

    /// <summary>
    /// These flags have no backing field, so OnOverlayStyleChanged raises their change
    /// notifications.
    /// </summary>
    public bool IsClassicStyle => OverlayStyle == OverlayStyle.Classic;
    public bool IsCapsuleStyle => OverlayStyle == OverlayStyle.Capsule;

    partial void OnOverlayStyleChanged(OverlayStyle value)
    {
        OnPropertyChanged(nameof(IsClassicStyle));
        OnPropertyChanged(nameof(IsCapsuleStyle));
    }
    /// <summary>
    /// Each waveform tick replaces the whole array instead of changing its items, so the property
    /// change notification fires; the constructor fills it with 0.05.
    /// </summary>
    [ObservableProperty] private float[] _waveformBars = new float[WaveformBarCount];
    [ObservableProperty] private string _finalizedTranscriptionText = string.Empty;
    [ObservableProperty] private string _draftTranscriptionText = string.Empty;
    [ObservableProperty] private bool _isVoicePulseActive;
    [ObservableProperty] private TimeSpan _elapsedTime;
    [ObservableProperty] private float _audioLevel;
    [ObservableProperty] private string? _resolvedWorkspaceText;
    [ObservableProperty] private bool _isWorkspaceWarning;

    /// <summary>
    /// True while the current workspace pick was made by the system rather than the user;
    /// SelectedWorkspaceIdOverride returns null while it is set.
    /// </summary>
    private bool _smartSelectedBySystem;
    [ObservableProperty] private bool _isSmartSelected;
    [ObservableProperty] private bool _isLanguageSmartSelected;
    [ObservableProperty] private bool _isLongPreparing;
    private const int LongPrepareThresholdMs = 600;
    private DispatcherTimer? _longPrepareTimer;
    /// <summary>
    /// The generated setter calls this only when the value really changes, so assigning Ready while
    /// already Ready does not re-arm the long-prepare timer. Any new property derived from
    /// CurrentState must also be notified here.
    /// </summary>
    partial void OnCurrentStateChanged(OverlayState oldValue, OverlayState newValue)
    {
        OnPropertyChanged(nameof(IsListening));
        OnPropertyChanged(nameof(IsPreparing));
        OnPropertyChanged(nameof(IsProcessing));
        OnPropertyChanged(nameof(IsDoneState));
        OnPropertyChanged(nameof(IsCapsuleProgressDot));
        OnPropertyChanged(nameof(IsDeliveredState));
        OnPropertyChanged(nameof(CanSend));
        SendCommand.NotifyCanExecuteChanged();
        IsVoicePulseActive = newValue == OverlayState.Listening;
        StateText = newValue switch
        {
            OverlayState.Ready => "Preparing...",
            OverlayState.Listening => "Listening...",
            OverlayState.Processing => "Processing...",
            OverlayState.Done => "Done",
            OverlayState.Error => "Error",
            _ => string.Empty
        };

        if (newValue == OverlayState.Ready)
        {
            _longPrepareTimer?.Stop();
            // The previous timer is stopped first so its tick cannot fire later. The tick checks
            // the state again, so IsLongPreparing is set only if the overlay is still in Ready
            // after 600 ms.
            _longPrepareTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LongPrepareThresholdMs) };
            _longPrepareTimer.Tick += (_, _) =>
            {
                _longPrepareTimer.Stop();
                if (CurrentState == OverlayState.Ready)
                    IsLongPreparing = true;
            };
            _longPrepareTimer.Start();
        }
        else
        {
            // Leaving Ready cancels the pending timer and clears the flag straight away.
            _longPrepareTimer?.Stop();
            _longPrepareTimer = null;
            IsLongPreparing = false;
        }
    }

    public bool IsListening => CurrentState == OverlayState.Listening;
    public bool IsPreparing => CurrentState == OverlayState.Ready;
    public bool IsProcessing => CurrentState == OverlayState.Processing;
    public bool IsDoneState => CurrentState == OverlayState.Done;
    /// <summary>
    /// False only during Processing; the Send command's CanExecute follows it.
    /// </summary>
    public bool CanSend => CurrentState != OverlayState.Processing;
    public bool IsCapsuleProgressDot => CurrentState is OverlayState.Ready or OverlayState.Processing or OverlayState.Error;
    /// <summary>
    /// Also depends on IsCopyMode, so OnIsCopyModeChanged notifies it as well.
    /// </summary>
    public bool IsDeliveredState => CurrentState == OverlayState.Done && !IsCopyMode;

    partial void OnIsCopyModeChanged(bool value) => OnPropertyChanged(nameof(IsDeliveredState));

    /// <summary>The workspace override ID, or null if no manual selection (Smart or SelectWorkspace).</summary>
    public Guid? SelectedWorkspaceIdOverride =>
        WorkspacePickerSelection is { IsAuto: false } && !_smartSelectedBySystem ? WorkspacePickerSelection.Id : null;

    [ObservableProperty] private ObservableCollection<LanguagePickerItem> _availableLanguages = new();
    [ObservableProperty] private bool _hasLanguagePicker;

    /// <summary>
    /// Raised around programmatic language changes so the setter does not treat them as a user
    /// choice.
    /// </summary>
    private bool _suppressLanguageSmartClear;
    private LanguagePickerItem? _languagePickerSelection;
    public LanguagePickerItem? LanguagePickerSelection
    {
        get => _languagePickerSelection;
        set
        {
            // Only a real change made outside a suppressed section counts as manual: it clears the
            // smart flag and raises LanguageManuallyChanged with the code, or null for Auto.
            if (SetProperty(ref _languagePickerSelection, value) && !_suppressLanguageSmartClear)
            {
                IsLanguageSmartSelected = false;
                var code = value is { IsAuto: false } ? value.Code : null;
                LanguageManuallyChanged?.Invoke(this, code);
            }
        }
    }

    public event EventHandler<string?>? LanguageManuallyChanged;

    /// <summary>The selected language code, or null if Auto is selected.</summary>
    public string? SelectedLanguageOverride =>
        _languagePickerSelection is { IsAuto: false } ? _languagePickerSelection.Code : null;

    /// <summary>
    /// The first entry is Auto when smart injection is on, otherwise the SelectWorkspace
    /// placeholder. It is selected under suppression so the load does not look like a user pick. A
    /// pending URL match is applied last so it replaces that default.
    /// </summary>
    public void LoadAvailableWorkspaces(IReadOnlyList<WorkspacePickerItem> items, bool smartInjectionEnabled)
    {
        _suppressSmartClear = true;
        AvailableWorkspaces.Clear();
        AvailableWorkspaces.Add(smartInjectionEnabled ? WorkspacePickerItem.Auto : WorkspacePickerItem.SelectWorkspace);
        foreach (var item in items)
            AvailableWorkspaces.Add(item);
        WorkspacePickerSelection = AvailableWorkspaces[0];
        _suppressSmartClear = false;

        if (smartInjectionEnabled)
        {
            _smartSelectedBySystem = true;
            IsSmartSelected = true;
            IsLanguageSmartSelected = true;
        }

        // If a URL-based resolution arrived before workspaces were loaded, select it now
        if (_pendingSmartWorkspaceId is { } pendingId)
        {
            _pendingSmartWorkspaceId = null;
            SelectSmartMatchedWorkspace(pendingId);
        }
    }

    /// <summary>
    /// An empty list hides the picker and clears the selection without raising the manual-change
    /// event. Otherwise Auto comes first, then each code, and the default is matched without regard
    /// to case, falling back to Auto. Example: ["en","de"] with default "DE" gives [Auto, en, de]
    /// with de selected.
    /// </summary>
    public void LoadAvailableLanguages(IReadOnlyList<string> preferredLanguages, string? defaultLanguageCode = null)
    {
        _suppressLanguageSmartClear = true;
        AvailableLanguages.Clear();
        if (preferredLanguages.Count == 0)
        {
            HasLanguagePicker = false;
            LanguagePickerSelection = null;
            _suppressLanguageSmartClear = false;
            return;
        }
        AvailableLanguages.Add(LanguagePickerItem.Auto);
        foreach (var lang in preferredLanguages)
            AvailableLanguages.Add(LanguagePickerItem.FromCode(lang));

        if (defaultLanguageCode is not null)
        {
            var match = AvailableLanguages.FirstOrDefault(
                l => string.Equals(l.Code, defaultLanguageCode, StringComparison.OrdinalIgnoreCase));
            LanguagePickerSelection = match ?? AvailableLanguages[0];
        }
        else
        {
            LanguagePickerSelection = AvailableLanguages[0];
        }

        _suppressLanguageSmartClear = false;
        HasLanguagePicker = true;
    }

    /// <summary>
    /// A null code or an empty list selects Auto (or null) and clears the smart flag. An unknown
    /// code leaves both the selection and the flag unchanged. Neither path raises
    /// LanguageManuallyChanged.
    /// </summary>
    public void SetLanguageByCode(string? code, bool smartSelected = false)
    {
        if (code is null || AvailableLanguages.Count == 0)
        {
            _suppressLanguageSmartClear = true;
            LanguagePickerSelection = AvailableLanguages.Count > 0 ? AvailableLanguages[0] : null;
            _suppressLanguageSmartClear = false;
            IsLanguageSmartSelected = false;
            return;
        }

        var match = AvailableLanguages.FirstOrDefault(
            l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            _suppressLanguageSmartClear = true;
            LanguagePickerSelection = match;
            _suppressLanguageSmartClear = false;
            IsLanguageSmartSelected = smartSelected;
        }
    }

    /// <summary>
    /// Wraps around the list. Example: Count 3, index 0, direction -1 gives (0 - 1 + 3) % 3 = 2.
    /// The change is not suppressed, so it counts as a manual choice.
    /// </summary>
    public void CycleLanguage(int direction)
    {
        if (AvailableLanguages.Count == 0 || LanguagePickerSelection is null) return;
        var idx = AvailableLanguages.IndexOf(LanguagePickerSelection);
        if (idx < 0) idx = 0;
        var next = (idx + direction + AvailableLanguages.Count) % AvailableLanguages.Count;
        LanguagePickerSelection = AvailableLanguages[next];
    }

    // MARK: - Available Workspaces (for picker dropdown)

    [ObservableProperty] private ObservableCollection<WorkspacePickerItem> _availableWorkspaces = new();

    private WorkspacePickerItem? _workspacePickerSelection;
    /// <summary>
    /// Plays the same role for the workspace picker as _suppressLanguageSmartClear does for
    /// languages.
    /// </summary>
    private bool _suppressSmartClear;
    /// <summary>Pending workspace ID from URL-based resolution when workspaces aren't loaded yet.</summary>
    private Guid? _pendingSmartWorkspaceId;
    public WorkspacePickerItem? WorkspacePickerSelection
    {
        get => _workspacePickerSelection;
        set
        {
            // A manual change clears both system-pick flags for the workspace, but
            // IsLanguageSmartSelected is left as it is.
            if (SetProperty(ref _workspacePickerSelection, value)
                && !_suppressSmartClear)
            {
                _smartSelectedBySystem = false;
                IsSmartSelected = false;
            }
        }
    }

    [ObservableProperty] private string _deviceName = string.Empty;
    [ObservableProperty] private string _hotkeyHintText = string.Empty;

    public event EventHandler? CancelRequested;
    public event EventHandler? SendRequested;
    public event EventHandler<string>? CopyRequested;

    public ListeningOverlayViewModel()
    {
        Array.Fill(_waveformBars, 0.05f);

        // 100 ms is enough for a display that shows whole seconds.
        _durationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _durationTimer.Tick += (_, _) =>
        {
            ElapsedTime = _stopwatch.Elapsed;
            // Example: 75.4 s gives TotalMinutes 1.26, so the text is "1:15".
            ElapsedTimeText = $"{(int)ElapsedTime.TotalMinutes}:{ElapsedTime.Seconds:D2}";
        };

        // 33 ms is about 30 redraws per second.
        _waveformTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _waveformTimer.Tick += (_, _) => UpdateWaveformBars();
    }

    /// <summary>
    /// Stops the timers without restarting them, so Start is needed before the next session. If the
    /// state was not already Ready, setting Ready here arms the long-prepare timer again through
    /// OnCurrentStateChanged. The language selection is kept; only its smart flag is cleared.
    /// </summary>
    public void Reset()
    {
        Stop();
        _longPrepareTimer?.Stop();
        _longPrepareTimer = null;
        IsLongPreparing = false;
        CurrentState = OverlayState.Ready;
        ElapsedTime = TimeSpan.Zero;
        ElapsedTimeText = "0:00";
        AudioLevel = 0;
        ResultText = string.Empty;
        HasResult = false;
        IsCopyMode = false;
        CopyableText = string.Empty;
        IsCopied = false;
        ClearTransientAnimationState();
        ResolvedWorkspaceText = null;
        IsWorkspaceWarning = false;
        ResetWorkspaceSelection();
        _suppressLanguageSmartClear = false;
        IsLanguageSmartSelected = false;
        DeviceName = string.Empty;
        HotkeyHintText = string.Empty;
        _currentLevel = 0;
        _smoothedLevel = 0;
        var bars = new float[WaveformBarCount];
        Array.Fill(bars, 0.05f);
        WaveformBars = bars;
    }

    /// <summary>
    /// Clears any selection the user made previously and restores the first
    /// picker entry as the default pick, so a new dictation begins with
    /// URL-based smart matching able to override the last manual choice.
    /// </summary>
    private void ResetWorkspaceSelection()
    {
        // Dropping the pending ID stops a stale URL match from being applied on the next workspace
        // load.
        _pendingSmartWorkspaceId = null;
        _smartSelectedBySystem = false;
        IsSmartSelected = false;
        _suppressSmartClear = true;
        WorkspacePickerSelection = AvailableWorkspaces.Count > 0 ? AvailableWorkspaces[0] : null;
        _suppressSmartClear = false;
    }

    /// <summary>
    /// Restart sets the stopwatch back to zero, so the elapsed time counts from this call.
    /// </summary>
    public void Start()
    {
        CurrentState = OverlayState.Ready;
        _stopwatch.Restart();
        _durationTimer.Start();
        _waveformTimer.Start();
    }

    public void Stop()
    {
        _durationTimer.Stop();
        _waveformTimer.Stop();
        _stopwatch.Stop();
    }

    /// <summary>
    /// Reset uses this; it also turns off the voice pulse that OnCurrentStateChanged sets for
    /// Listening.
    /// </summary>
    public void ClearTransientAnimationState()
    {
        FinalizedTranscriptionText = string.Empty;
        DraftTranscriptionText = string.Empty;
        HasLiveTranscription = false;
        IsLongPreparing = false;
        IsVoicePulseActive = false;
    }

    /// <summary>
    /// Only stores the level; the bars change on the next waveform tick.
    /// </summary>
    public void UpdateAudioLevel(float level)
    {
        AudioLevel = level;
        _currentLevel = level;
    }

    private const float SilenceFloor = 0.01f;

    private void UpdateWaveformBars()
    {
        // The level rises at once and falls by 28% of the gap on each tick. Example: smoothed 0.5
        // and current 0.1 give 0.5 * 0.72 + 0.1 * 0.28 = 0.388.
        _smoothedLevel = _currentLevel > _smoothedLevel
            ? _currentLevel
            : _smoothedLevel * 0.72f + _currentLevel * 0.28f;

        var bars = new float[WaveformBarCount];

        // Idle "breathing" animation that ignores the audio. center is 52, and dist goes from 0 at
        // the middle bar to 1 at both ends. baseWave swings between 0.04 and 0.20 once per second,
        // while a smaller ripple shifts its phase with distance. The envelope lowers the edges to
        // 40%.
        if (CurrentState == OverlayState.Ready)
        {
            var t = DateTime.Now.Ticks / 10_000_000.0; // seconds
            var center = WaveformBarCount / 2;
            for (var i = 0; i < WaveformBarCount; i++)
            {
                var dist = (float)Math.Abs(i - center) / center;
                var baseWave = (float)(0.12 + 0.08 * Math.Sin(t * 2.0 * Math.PI));
                var ripple = (float)(0.04 * Math.Sin(t * 3.0 * Math.PI - dist * 4.0));
                var envelope = 1.0f - dist * 0.6f;
                bars[i] = Math.Clamp((baseWave + ripple) * envelope, 0.03f, 0.5f);
            }
        }
        else if (CurrentState == OverlayState.Processing)
        {
            // Uses only the millisecond part of the clock, so the pattern repeats every second.
            // Each bar is a tenth of a cycle behind the one before it, which makes a travelling
            // wave between 0.1 and 0.5.
            for (var i = 0; i < WaveformBarCount; i++)
            {
                var t = (DateTime.Now.Millisecond / 1000.0 + i * 0.1) * Math.PI * 2;
                bars[i] = (float)(0.3 + 0.2 * Math.Sin(t));
            }
        }
        else if (_smoothedLevel > SilenceFloor)
        {
            var adjusted = _smoothedLevel - SilenceFloor;
            // Log compression maps the floor to 0 and an adjusted level of 1 to 1. Example:
            // adjusted 0.01 gives ln(81) / ln(8001) ≈ 0.49, and the end bars get 45% of that.
            var loudness = (float)(Math.Log(1f + adjusted * 8000f) / Math.Log(8001.0));
            var center = WaveformBarCount / 2;
            for (var i = 0; i < WaveformBarCount; i++)
            {
                var dist = (float)Math.Abs(i - center) / center;
                var envelope = 1.0f - dist * 0.55f;
                bars[i] = Math.Clamp(loudness * envelope, 0.05f, 1.0f);
            }
        }

        WaveformBars = bars;
    }

    /// <summary>
    /// The count is odd, so there is one middle bar, at index 52.
    /// </summary>
    private const int WaveformBarCount = 105;

    /// <summary>
    /// There are four cases. No name with a reason shows the reason as a warning. No name and no
    /// reason clears the text and undoes a system pick. A name with an ID selects that picker
    /// entry, or defers it, and shows no text. A name without an ID shows "name (reason)" or the
    /// name alone.
    /// </summary>
    public void UpdateResolvedWorkspace(string? workspaceName, string? reason, Guid? workspaceId = null)
    {
        if (string.IsNullOrEmpty(workspaceName) && !string.IsNullOrEmpty(reason))
        {
            ResolvedWorkspaceText = reason;
            IsWorkspaceWarning = true;
        }
        else if (string.IsNullOrEmpty(workspaceName))
        {
            ResolvedWorkspaceText = null;
            IsWorkspaceWarning = false;
            ClearSmartSelection();
        }
        else if (workspaceId is not null)
        {
            SelectSmartMatchedWorkspace(workspaceId.Value);
            ResolvedWorkspaceText = null;
            IsWorkspaceWarning = false;
        }
        else
        {
            ResolvedWorkspaceText = reason is not null ? $"{workspaceName} ({reason})" : workspaceName;
            IsWorkspaceWarning = false;
        }
    }

    /// <summary>
    /// If the workspace is not in the list yet, its ID is kept and LoadAvailableWorkspaces applies
    /// it later. Otherwise it is selected under suppression, and both the workspace and the
    /// language are marked as smart picks.
    /// </summary>
    private void SelectSmartMatchedWorkspace(Guid workspaceId)
    {
        var match = AvailableWorkspaces.FirstOrDefault(s => s.Id == workspaceId);
        if (match is null)
        {
            // Workspaces may not have finished loading yet — store for later
            _pendingSmartWorkspaceId = workspaceId;
            return;
        }
        _pendingSmartWorkspaceId = null;
        _suppressSmartClear = true;
        WorkspacePickerSelection = match;
        _suppressSmartClear = false;
        _smartSelectedBySystem = true;
        IsSmartSelected = true;
        IsLanguageSmartSelected = true;
    }

    private void ClearSmartSelection()
    {
        // Only undoes a system pick; a selection the user made stays.
        if (!IsSmartSelected) return;
        _suppressSmartClear = true;
        WorkspacePickerSelection = AvailableWorkspaces.Count > 0 ? AvailableWorkspaces[0] : null;
        _suppressSmartClear = false;
        _smartSelectedBySystem = false;
        IsSmartSelected = false;
    }

    public void ShowResult(string text)
    {
        text ??= string.Empty;
        // Keeps the last 147 characters after "...", so the result is 150 characters long.
        // Example: a 200-character text keeps characters 53 to 199. Unlike the copy path, the
        // timers are not stopped here.
        ResultText = text.Length > 150 ? "..." + text[^147..] : text;
        HasResult = true;
        CurrentState = OverlayState.Done;
    }

    public void ShowCopyableResult(string text)
    {
        text ??= string.Empty;
        Stop();
        CopyableText = text;
        IsCopyMode = true;
        IsCopied = false;
        HasResult = true;
        CurrentState = OverlayState.Done;
        // Has to come after the state change, because OnCurrentStateChanged writes "Done" into
        // StateText.
        StateText = "No text field detected";
    }

    /// <summary>
    /// The first call switches to Done and stops the timers; later calls only replace the text,
    /// which is shown in full without truncation.
    /// </summary>
    public void UpdateStreamingText(string text)
    {
        ResultText = text ?? string.Empty;
        if (!HasResult)
        {
            HasResult = true;
            CurrentState = OverlayState.Done;
            Stop();
        }
    }

    public void UpdateLiveTranscription(string finalizedText, string draftText = "")
    {
        FinalizedTranscriptionText = finalizedText;
        DraftTranscriptionText = draftText;
        // Reads the properties back after they are set, so a null or empty finalized or draft text
        // counts as absent.
        HasLiveTranscription = !string.IsNullOrEmpty(FinalizedTranscriptionText) ||
                               !string.IsNullOrEmpty(DraftTranscriptionText);
    }

    [RelayCommand]
    private void Cancel()
    {
        // The timers stop before the handlers run.
        Stop();
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Disabled during Processing; OnCurrentStateChanged refreshes this state on every transition.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private void Send()
    {
        SendRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CopyToClipboard()
    {
        CopyRequested?.Invoke(this, CopyableText);
        // Set after the event is raised, whether or not a handler is attached.
        IsCopied = true;
    }
}
