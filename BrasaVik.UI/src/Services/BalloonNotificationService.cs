/*
 * Shows one balloon notification at a time in a single window that is created on first use and
 * then reused, with every show and dismiss run on the Avalonia UI thread. ShowAsync checks the
 * request against the follow-up policy and the handoff tracker, tears down whatever is on screen,
 * and fills the shared view model. It then positions and reveals the window and starts either the
 * follow-up countdown or the balloon's own countdown and auto-dismiss. When the user or a timer
 * dismisses a card, RestoreDisplacedFollowUpBalloon asks the handoff tracker for a follow-up
 * balloon that card pushed aside, and shows it again if its window is still live.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.Notifications;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Notifications;
using BrasaVik.UI.ViewModels.Notifications;
using BrasaVik.UI.Views.Notifications;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace BrasaVik.UI.Services;

public sealed class BalloonNotificationService : IBalloonNotificationService
{
    private readonly ICustomVocabularyService? _vocabularyService;
    private readonly ISoundEffectService? _soundService;
    private readonly ISettingsService? _settingsService;
    private readonly ILogger<BalloonNotificationService> _logger;
    /// <summary>
    /// _window and _viewModel are created together by EnsureWindowCreated on the first show and
    /// reused for every later balloon; both are null until then.
    /// </summary>
    private BalloonNotificationWindow? _window;
    private BalloonNotificationViewModel? _viewModel;

    /// <summary>
    /// The notification last shown; it is cleared when the window is torn down or when the user or
    /// a timer dismisses it.
    /// </summary>
    private BalloonNotification? _visible;

    /// <summary>
    /// DismissInternal tells it whether a follow-up balloon was just torn down and whether that
    /// balloon was collapsed, and ShowAsync asks it whether the next balloon should start
    /// collapsed.
    /// </summary>
    private readonly FollowUpBalloonReplacementTracker _followUpReplacement = new();

    // Remembers a follow-up balloon that another card took the window from, so it can be
    // restored once that card is dismissed.
    private readonly FollowUpBalloonHandoff _followUpHandoff = new();

    public BalloonNotificationService(
        ILogger<BalloonNotificationService> logger,
        ICustomVocabularyService? vocabularyService = null,
        ISoundEffectService? soundService = null,
        ISettingsService? settingsService = null)
    {
        _logger = logger;
        _vocabularyService = vocabularyService;
        _soundService = soundService;
        _settingsService = settingsService;
    }

    public void Show(BalloonNotification notification)
    {
        // Fire-and-forget wrapper for the sync interface method.
        // Internal callers that need to await use ShowAsync directly.
        _ = ShowAsync(notification);
    }

    /// <summary>
    /// Resolves to true only when the balloon actually reached the screen; suppression, deferral, a
    /// redundant follow-up and any exception all resolve to false.
    /// </summary>
    public async Task<bool> ShowAsync(BalloonNotification notification)
    {
        _logger.LogDebug("Balloon.Show requested: Title=\"{Title}\", Severity={Severity}",
            notification.Title, notification.Severity);

        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            try
            {
                EnsureWindowCreated();

                var window = _window!;
                var visible = window.IsVisible;
                // A countdown counts as armed only while the window is on screen, so a hidden
                // window that kept follow-up state suppresses nothing.
                var followUpWindowArmed = visible && window.HasFollowUpCountdown;

                // A transient command echo is not shown over an armed follow-up countdown;
                // it is dropped, not queued.
                if (!FollowUpBalloonPolicy.ShouldShow(notification.IsTransientCommandEcho, followUpWindowArmed))
                {
                    _logger.LogDebug("Balloon suppressed behind the follow-up countdown: \"{Title}\"",
                        notification.Title);
                    return false;
                }

                // The handoff is decided before anything is torn down, so a deferred or skipped
                // request leaves the card on screen untouched.
                var handoff = _followUpHandoff.Decide(notification, OnScreenNotification);
                if (handoff == FollowUpBalloonHandoffDecision.DeferBehindCard)
                {
                    _logger.LogDebug(
                        "Follow-up balloon deferred behind \"{Visible}\" — it takes the window back when that card is dismissed",
                        OnScreenNotification?.Title);
                    return false;
                }
                if (handoff == FollowUpBalloonHandoffDecision.SkipRedundantFollowUp)
                {
                    _logger.LogDebug(
                        "Redundant follow-up balloon skipped — one already holds the window (plan 075 §3.4)");
                    return false;
                }

                // Hides the previous balloon before the shared view model is overwritten; this
                // path does not restore a displaced follow-up, because the incoming balloon takes
                // the window.
                DismissInternal();

                // Must come after DismissInternal, which has just reported the torn-down balloon
                // to the tracker that this call consults.
                var startCollapsed = _followUpReplacement.ShouldStartCollapsed(notification.StartCollapsed);

                _viewModel!.Title = notification.Title;
                _viewModel.Subtitle = notification.Subtitle;
                _viewModel.Severity = notification.Severity;
                _viewModel.Icon = notification.IconData is not null
                    ? LoadBitmap(notification.IconData)
                    : null;
                // The view model is shared across balloons, so the text box, typed text and
                // buttons are reset; otherwise the previous balloon's input and actions would
                // carry over.
                _viewModel.ShowTextInput = false;
                _viewModel.TextInputValue = "";
                _viewModel.Actions.Clear();
                _viewModel.CountdownDuration = notification.CountdownDuration;

                _window.PrepareSize(startCollapsed);

                // The dismissal callback is set again on every show, so the window holds only the
                // current notification's OnDismissed.
                _window.SetOnDismissed(notification.OnDismissed);

                if (notification.Actions is not null)
                {
                    foreach (var action in notification.Actions)
                    {
                        _viewModel.Actions.Add(new BalloonActionViewModel
                        {
                            Label = action.Label,
                            OnClick = () =>
                            {
                                // Each button runs its action and then dismisses through the user
                                // path, which may bring back a displaced follow-up balloon.
                                action.OnClick();
                                DismissAtUserRequest();
                            }
                        });
                    }
                }

                if (notification.Severity == BalloonSeverity.NeedsInput)
                {
                    // The free-text box appears only for a NeedsInput balloon with no buttons;
                    // when buttons are given, they are the way to answer.
                    if (notification.Actions is null or { Count: 0 })
                    {
                        _viewModel.ShowTextInput = true;
                        _viewModel.TextInputPlaceholder = "Type correct word(s), comma separated";
                    }
                }

                // Falls back to TopRight when no settings service was supplied.
                var balloonPosition = _settingsService?.LoadSync().BalloonPosition
                    ?? BrasaVik.Abstractions.Settings.BalloonPosition.TopRight;
                _window.PositionOnActiveMonitor(balloonPosition);
                // Start from fully transparent so the entrance animation has
                // a defined start state.
                _window.Opacity = 0;
                _window.Show();
                _window.PlayEntrance();

                // Recorded after Show, so OnScreenNotification reports this balloon from now on.
                _visible = notification;

                // A follow-up balloon runs the follow-up countdown; any other balloon runs its
                // own countdown, if it has one, and may auto-dismiss.
                if (notification.RemainingProvider != null
                    && notification.CountdownDuration is { } followUpCap
                    && followUpCap > TimeSpan.Zero)
                {
                    // The follow-up path needs both a remaining-time provider and a positive cap;
                    // a provider with a zero or missing cap falls through to the ordinary branch
                    // below.
                    _window.StopCountdown();
                    _window.StartFollowUpCountdown(
                        notification.RemainingProvider,
                        followUpCap,
                        notification.CollapseAfter ?? TimeSpan.MaxValue,
                        startCollapsed);
                }
                else
                {
                    // For example, a 30-second CountdownDuration without a provider starts a plain
                    // 30-second countdown, while zero or null stops any running one; auto-dismiss
                    // is armed separately from the countdown.
                    if (notification.CountdownDuration is { } cap && cap > TimeSpan.Zero)
                    {
                        _window.StartCountdown(cap);
                    }
                    else
                    {
                        _window.StopCountdown();
                    }

                    if (notification.AutoDismissAfter is { } timeout)
                        _window.StartAutoDismiss(timeout);
                }

                _logger.LogInformation("Balloon shown: \"{Title}\" ({Severity})",
                    notification.Title, notification.Severity);

                // Only Info and Error balloons play a cue; NeedsInput and any other severity stay
                // silent even when PlaySoundCue is set.
                if (_soundService is not null && notification.PlaySoundCue)
                {
                    if (notification.Severity == BalloonSeverity.Info)
                        _soundService.PlayCommand();
                    else if (notification.Severity == BalloonSeverity.Error)
                        _soundService.PlayError();
                }

                return true;
            }
            catch (Exception ex)
            {
                // A failure in any step above is logged and reported as false rather than thrown
                // to the caller.
                _logger.LogError(ex, "Failed to show balloon notification: {Title}", notification.Title);
                return false;
            }
        });
    }

    /// <summary>
    /// Queued on the UI thread and not awaited; it hides the balloon without restoring a displaced
    /// follow-up.
    /// </summary>
    public void Dismiss()
    {
        Dispatcher.UIThread.InvokeAsync(DismissInternal);
    }

    /// <summary>
    /// HasCountdown is read on the UI thread when the queued work runs, so the test applies to
    /// whichever balloon is on screen at that moment.
    /// </summary>
    public void DismissCountdown()
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Only a balloon that shows a countdown is dismissed here.
            if (_viewModel?.HasCountdown == true)
                DismissInternal();
        });
    }

    /// <summary>
    /// The synchronous dispatcher Invoke blocks the calling thread until the UI thread answers.
    /// </summary>
    public bool IsFollowUpBalloonVisible()
    {
        return Dispatcher.UIThread.Invoke(() =>
            _window is { IsVisible: true } window && window.HasFollowUpCountdown);
    }

    /// <summary>
    /// The three buttons only log when clicked, and because buttons are present this NeedsInput
    /// sample shows no text box.
    /// </summary>
    public void ShowPreview()
    {
        Show(new BalloonNotification(
            "Couldn't match: \"open app outlook\"",
            "Type the correct word to add to vocabulary",
            null,
            BalloonSeverity.NeedsInput,
            TimeSpan.FromSeconds(30),
            new[]
            {
                new BalloonAction("Safari", () => _logger.LogInformation("Preview: Safari clicked")),
                new BalloonAction("Chrome", () => _logger.LogInformation("Preview: Chrome clicked")),
                new BalloonAction("Terminal", () => _logger.LogInformation("Preview: Terminal clicked")),
            }));
    }

    /// <summary>
    /// Null whenever the window is hidden, even if _visible was not cleared, so the handoff tracker
    /// only ever sees a card that is really on screen.
    /// </summary>
    private BalloonNotification? OnScreenNotification =>
        _window is { IsVisible: true } ? _visible : null;

    private void RestoreDisplacedFollowUpBalloon()
    {
        // Null means no displaced follow-up is owed, so nothing is restored.
        var debt = _followUpHandoff.TakeOwed();
        if (debt is null)
            return;

        // Only an explicit false disables the restore; without a settings service it stays
        // enabled.
        if (_settingsService?.LoadSync().WakeWord.ShowContinuousCommandBalloon == false)
        {
            _logger.LogDebug("Displaced follow-up balloon not restored — the continuous balloon is switched off");
            return;
        }

        // The follow-up window may have closed while the card was up: restoring then would
        // arm a countdown nothing watches.
        var remaining = debt.Notification.RemainingProvider?.Invoke();
        // For example, a provider reporting 12 seconds left restores the balloon, while null, zero
        // or a negative value skips it.
        if (remaining is not { } live || live <= TimeSpan.Zero)
        {
            _logger.LogDebug("Displaced follow-up balloon not restored — the window is no longer armed");
            return;
        }

        _logger.LogInformation(
            "Restoring the follow-up balloon after an intervening card (displaced={Displaced}, {Seconds:F0}s of the window left)",
            debt.WasDisplaced, live.TotalSeconds);

        var notification = debt.Notification;
        if (debt.WasDisplaced)
        {
            // A displaced follow-up balloon comes back collapsed.
            notification = notification with { StartCollapsed = true };
        }

        // The restore goes through Show, so the balloon passes the same policy and handoff checks
        // as any new one.
        Show(notification);
    }

    /// <summary>
    /// This is the dismissal path for user actions; unlike DismissInternal alone, it settles any
    /// owed follow-up restore.
    /// </summary>
    private void DismissAtUserRequest()
    {
        DismissInternal();
        RestoreDisplacedFollowUpBalloon();
    }

    private void DismissInternal()
    {
        // Captured before Hide, because once the window is hidden IsVisible is false and the
        // follow-up state can no longer be reported to the tracker.
        var dismissedFollowUpBalloon = _window is { IsVisible: true, HasFollowUpCountdown: true };
        _followUpReplacement.OnTeardown(
            dismissedFollowUpBalloon,
            _window?.IsFollowUpCollapsed == true);

        if (_window is { IsVisible: true })
        {
            // Pending timers are cancelled first so that none of them outlives this balloon in the
            // reused window.
            _window.CancelPendingTimers();
            _window.Hide();
        }
        _visible = null;
        // The owed follow-up restore is left in place here; DismissAtUserRequest settles it
        // when the user dismisses the card.
    }

    private void EnsureWindowCreated()
    {
        if (_window is not null)
            return;

        _viewModel = new BalloonNotificationViewModel();
        _window = new BalloonNotificationWindow { DataContext = _viewModel };

        // The view model's dismiss request is routed through the window's user dismissal rather
        // than handled here.
        _viewModel.DismissRequested += (_, _) => _window?.DismissByUser();

        _window.DismissedByUserOrTimer += (_, _) =>
        {
            // The card is gone: bring back a follow-up balloon it displaced.
            _visible = null;
            RestoreDisplacedFollowUpBalloon();
        };

        // When no vocabulary service is supplied, the typed text is discarded, but the balloon is
        // still dismissed.
        _viewModel.TextSubmitted += async (_, text) =>
        {
            if (_vocabularyService is not null)
            {
                var added = await _vocabularyService.AddBatchAsync(text, "balloon");
                _logger.LogInformation("Added {Count} word(s) to vocabulary from balloon: \"{Text}\"", added, text);
            }
            DismissAtUserRequest();
        };

        _window.Closing += (_, e) =>
        {
            // Closing is cancelled so the single window is hidden and kept for reuse, leaving
            // _window valid.
            e.Cancel = true;
            DismissAtUserRequest();
        };
    }

    /// <summary>
    /// Any decoding failure yields null, so a bad icon leaves the balloon without an icon instead
    /// of failing the show.
    /// </summary>
    private static Bitmap? LoadBitmap(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }
}
