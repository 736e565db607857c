using BrasaVik.Abstractions.Recording;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// A platform-neutral tray/status-item menu entry. <paramref name="Id"/> is the
/// routing key passed back to <see cref="MeetingTrayController.HandleClick"/>;
/// <paramref name="Label"/> is display text.
/// </summary>
public sealed record MeetingMenuItem(string Id, string Label);

/// <summary>
/// Builds and handles the platform's meeting tray/status-item menu — the
/// "I want to start a meeting / look at history" surface for a user who is
/// working in another app and isn't on the overlay. Deliberately
/// platform-neutral: it produces a list of <see cref="MeetingMenuItem"/> and
/// routing strings, and each UI host's real tray/status-bar menu realizes it
/// via <see cref="MenuChanged"/> and <see cref="HandleClick"/>.
/// </summary>
/// <remarks>
/// Raises <see cref="MenuChanged"/> whenever the recording state transitions
/// (so the menu's Start/Stop label stays current) and never references a UI
/// framework — hosts subscribe on their own.
/// </remarks>
public sealed class MeetingTrayController : IDisposable
{
    /// <summary>Routes the menu's "Start Meeting Recording" entry to <see cref="IMeetingUiLauncher.ShowMeetingOverlay"/>.</summary>
    public const string StartMeetingId = "start-meeting";

    /// <summary>Routes the menu's "Stop Meeting Recording" entry to <see cref="IRecordingSessionManager.StopMeetingAsync"/>.</summary>
    public const string StopMeetingId = "stop-meeting";

    /// <summary>Routes the menu's "Transcribe a File…" entry to <see cref="IMeetingUiLauncher.ShowFileImport"/> with no pre-selected file.</summary>
    public const string TranscribeFileId = "transcribe-file";

    /// <summary>Routes the menu's "History…" entry to <see cref="IMeetingUiLauncher.ShowHistory"/>.</summary>
    public const string HistoryId = "history";

    private readonly IRecordingSessionManager _manager;
    private readonly IMeetingUiLauncher _launcher;
    private readonly ILogger<MeetingTrayController> _logger;
    private bool _disposed;

    /// <summary>
    /// Initializes the controller and subscribes to the recording state so the
    /// menu stays current. Throws <see cref="ArgumentNullException"/> if any
    /// dependency is null.
    /// </summary>
    public MeetingTrayController(
        IRecordingSessionManager manager,
        IMeetingUiLauncher launcher,
        ILogger<MeetingTrayController> logger)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // This subscription keeps the controller alive as long as the manager does; Dispose
        // removes it.
        _manager.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Fired whenever the menu's content may have changed (currently: any
    /// recording state transition, so Start/Stop flips). Each UI host's menu
    /// realization rebuilds off this event.
    /// </summary>
    public event Action? MenuChanged;

    /// <summary>
    /// Whether a meeting recording is currently active or stopping — derived
    /// from the session manager's current state, not cached, so a host
    /// rebuilding its menu after menu-open always reads the truth.
    /// </summary>
    public bool IsRecording => _manager.State is MeetingState.Recording or MeetingState.Stopping;

    /// <summary>
    /// Builds the menu's current contents. The Start/Stop entry flips with
    /// <see cref="IsRecording"/>; a host caches nothing off this list — it
    /// rebuilds when <see cref="MenuChanged"/> fires.
    /// </summary>
    public IReadOnlyList<MeetingMenuItem> BuildItems()
    {
        // Read once, so the label and routing id cannot disagree if the state changes while
        // building.
        var recording = IsRecording;

        var recordToggle = recording
            ? new MeetingMenuItem(StopMeetingId, "Stop Meeting Recording")
            : new MeetingMenuItem(StartMeetingId, "Start Meeting Recording");

        return new[]
        {
            recordToggle,
            new MeetingMenuItem(TranscribeFileId, "Transcribe a File…"),
            new MeetingMenuItem(HistoryId, "History…"),
        };
    }

    /// <summary>
    /// Routes a clicked tray/menu item by id. Start opens the floating overlay;
    /// Stop stops immediately; the History and Transcribe a File entries hand
    /// off to <see cref="IMeetingUiLauncher"/>. An unknown id is logged and
    /// ignored — never throws, since a stale menu realization on one host must
    /// not crash the tray thread.
    /// </summary>
    public void HandleClick(string id)
    {
        switch (id)
        {
            case StartMeetingId:
                _launcher.ShowMeetingOverlay();
                break;

            case StopMeetingId:
                // Fire-and-forget: the returned task is discarded, so a stop failure does not
                // surface here and the menu is not blocked.
                _ = _manager.StopMeetingAsync();
                break;

            case TranscribeFileId:
                _launcher.ShowFileImport(null);
                break;

            case HistoryId:
                _launcher.ShowHistory();
                break;

            default:
                _logger.LogWarning("Unknown meeting tray item id: {Id}", id);
                break;
        }
    }

    private void OnStateChanged(object? sender, MeetingStateChangedEventArgs e)
    {
        // Raised on whatever thread the manager raises StateChanged; hosts have to marshal to
        // their UI thread themselves.
        MenuChanged?.Invoke();
    }

    public void Dispose()
    {
        // Guards against a double unsubscribe when Dispose is called again.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _manager.StateChanged -= OnStateChanged;
    }
}
