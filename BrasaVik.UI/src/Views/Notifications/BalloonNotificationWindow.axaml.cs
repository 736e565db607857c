/*
 * A transient notification window that slides and fades in, places itself on the monitor under the
 * cursor, and hides on a click or when a timer runs out. It offers two countdowns: a simple bar
 * animation started by StartCountdown, and a follow-up countdown that ticks a FollowUpBalloonState
 * every 250 ms with hover information and can expire the balloon or switch it between the
 * collapsed and expanded widths. Every path that hides the window goes through InvokeDismissed,
 * which fires the hook and the event at most once until SetOnDismissed re-arms them. When the
 * width changes, the window is moved according to the last screen anchor so that the anchored edge
 * stays in place. The cursor is read through user32 on Windows and CoreGraphics on macOS; other
 * platforms rely on the pointer enter and exit flag.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Core.Notifications;
using BrasaVik.UI.Positioning;
using BrasaVik.UI.ViewModels.Notifications;

namespace BrasaVik.UI.Views.Notifications;

public partial class BalloonNotificationWindow : Window
{
    // AXAML values are device-independent widths
    private const double CollapsedWidth = 132;
    /// <summary>
    /// Width is set in DIPs and multiplied by RenderScaling wherever it is compared with pixel
    /// positions.
    /// </summary>
    private const double ExpandedWidth = 368;

    private DispatcherTimer? _autoDismissTimer;
    /// <summary>
    /// The requested delay is kept so that losing input focus can restart the full delay.
    /// CancelPendingTimers clears it so that nothing restarts after a dismissal.
    /// </summary>
    private TimeSpan? _autoDismissDelay;
    private bool _inputHasFocus;

    private Action? _onDismissed;
    /// <summary>
    /// This flag keeps the hook and event to a single firing. Only SetOnDismissed resets it.
    /// </summary>
    private bool _dismissedInvoked;

    private CancellationTokenSource? _countdownCts;

    private static readonly TimeSpan FollowUpTickInterval = TimeSpan.FromMilliseconds(250);
    private DispatcherTimer? _followUpTimer;
    /// <summary>
    /// This field is non-null exactly while a follow-up countdown runs, and HasFollowUpCountdown
    /// reads it.
    /// </summary>
    private FollowUpBalloonState? _followUpState;
    /// <summary>
    /// Set and cleared by OnPointerEntered and OnPointerExited. It is the only hover signal on
    /// platforms without a native cursor query.
    /// </summary>
    private bool _pointerInsideFallback;
    /// <summary>
    /// Remembered by PositionOnActiveMonitor so that later size changes know which edge to keep
    /// fixed. Null means the platform default placement.
    /// </summary>
    private ScreenAnchorKind? _lastAnchor;

    /// <summary>
    /// Index passed to GetSystemMetrics; a non-zero result marks a remote session.
    /// </summary>
    private const int SM_REMOTESESSION = 0x1000;

    [LibraryImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static partial int GetSystemMetrics(int nIndex);

    [LibraryImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventCreate")]
    private static partial IntPtr CGEventCreate(IntPtr source);

    [LibraryImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventGetLocation")]
    private static partial CGPoint CGEventGetLocation(IntPtr evt);

    [LibraryImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    private static partial void CFRelease(IntPtr cf);

    /// <summary>
    /// Sequential layout of two doubles, so CGEventGetLocation's returned struct maps field for
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint
    {
        public double X;
        public double Y;
    }

    [LibraryImport("user32.dll", EntryPoint = "GetCursorPos")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetCursorPos(out POINT lpPoint);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    public BalloonNotificationWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // If no InputTextBox exists, no focus handlers are attached and auto-dismiss is never
        // paused by typing.
        var input = this.FindControl<TextBox>("InputTextBox");
        if (input is not null)
        {
            input.GotFocus += OnInputGotFocus;
            input.LostFocus += OnInputLostFocus;
        }
    }

    private void OnInputGotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        _inputHasFocus = true;
        // The timer is stopped but _autoDismissDelay is kept, so focus loss restarts the whole
        // delay rather than the remainder.
        _autoDismissTimer?.Stop();
    }

    private void OnInputLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _inputHasFocus = false;
        if (_autoDismissDelay is { } delay)
            StartAutoDismiss(delay);
    }

    /// <summary>
    /// This method is async void and fire-and-forget, so callers cannot await the end of the
    /// animation.
    /// </summary>
    public async void PlayEntrance()
    {
        var border = this.FindControl<Border>("ContentBorder");
        var transform = border?.RenderTransform as TranslateTransform;

        // On macOS the balloon drops down from 20 DIPs above, matching the top placement in
        // PositionForPlatform; elsewhere it rises from below.
        var startY = OperatingSystem.IsMacOS() ? -20.0 : 20.0;

        if (IsRemoteSession())
        {
            if (transform is not null) transform.Y = 0;
            Opacity = 1.0;
            return;
        }

        if (transform is not null) transform.Y = startY;
        Opacity = 0.0;

        // The start state (offset and opacity 0) gets about one frame on screen before the
        // animation begins.
        await Task.Delay(16);

        var sw = Stopwatch.StartNew();
        const double durationMs = 170.0;

        double t;
        do
        {
            t = Math.Min(1.0, sw.Elapsed.TotalMilliseconds / durationMs);
            // Ease-out cubic. For example, at t = 0.5 (85 ms) c = 1 − 0.125 = 0.875, so opacity is
            // 0.875 and Y is 20 × 0.125 = 2.5.
            var c = 1.0 - Math.Pow(1.0 - t, 3);
            if (transform is not null) transform.Y = startY * (1.0 - c);
            Opacity = c;
            if (t < 1.0) await Task.Delay(8);
        }
        while (t < 1.0);

        // The end values are written exactly so that rounding in the loop leaves no residual
        // offset.
        if (transform is not null) transform.Y = 0;
        Opacity = 1.0;
    }

    public void StartAutoDismiss(TimeSpan delay)
    {
        _autoDismissDelay = delay;
        _autoDismissTimer?.Stop();

        // While the input has focus, only the delay is recorded; OnInputLostFocus starts the timer
        // later.
        if (_inputHasFocus) return;

        _autoDismissTimer = new DispatcherTimer { Interval = delay };
        _autoDismissTimer.Tick += (_, _) =>
        {
            // Stopping this timer inside its own Tick makes it fire once.
            CancelPendingTimers();
            InvokeDismissed();
            Hide();
        };
        _autoDismissTimer.Start();
    }

    public void DismissByUser()
    {
        // A balloon that is already hidden is left alone, so repeated calls do not fire the hook
        // or hide again.
        if (!IsVisible) return;
        InvokeDismissed();
        CancelPendingTimers();
        Hide();
    }

    public void SetOnDismissed(Action onDismissed)
    {
        _onDismissed = onDismissed;
        // This re-arms the once-only guard so a reused window can report a new dismissal.
        _dismissedInvoked = false;
    }

    /// <summary>
    /// Raised once when the balloon is hidden by the user (close, click) or by a
    /// timer (auto-dismiss or follow-up countdown expiry).
    /// </summary>
    public event EventHandler? DismissedByUserOrTimer;

    private void InvokeDismissed()
    {
        if (_dismissedInvoked) return;
        _dismissedInvoked = true;
        // Each call is wrapped separately so a throwing hook still lets the event fire and the
        // caller reach Hide.
        try { _onDismissed?.Invoke(); }
        catch { /* hook failures must not break dismissal */ }
        try { DismissedByUserOrTimer?.Invoke(this, EventArgs.Empty); }
        catch { /* subscriber failures must not break dismissal */ }
    }

    public void StartCountdown(TimeSpan duration)
    {
        // The previous animation is cancelled so only one loop writes the bar's ScaleX.
        _countdownCts?.Cancel();
        _countdownCts = new CancellationTokenSource();
        _ = AnimateCountdownAsync(duration, _countdownCts.Token);
    }

    public void StopCountdown()
    {
        _countdownCts?.Cancel();
    }

    public void CancelPendingTimers()
    {
        _autoDismissTimer?.Stop();
        // With the delay cleared, a later focus loss does not re-arm auto-dismiss after a
        // dismissal.
        _autoDismissDelay = null;
        StopCountdown();
        StopFollowUpCountdown();
    }

    /// <summary>
    /// Starts the collapsible follow-up countdown. The bar and remaining time
    /// follow the value returned by the remaining-time provider on every tick.
    /// </summary>
    public void StartFollowUpCountdown(
        Func<TimeSpan?> remainingProvider,
        TimeSpan total,
        TimeSpan collapseAfter,
        bool startCollapsed = false)
    {
        // Restarting replaces both the timer and the state; the new state starts its clock at
        // UtcNow.
        StopFollowUpCountdown();

        _followUpState = new FollowUpBalloonState(
            remainingProvider, total, collapseAfter, DateTime.UtcNow, IsCollapsed: startCollapsed);

        if (DataContext is BalloonNotificationViewModel vm)
            vm.HasLiveCounter = true;

        // The width is applied before the first tick so the initial layout matches startCollapsed.
        ApplyCollapsed(startCollapsed);

        _followUpTimer = new DispatcherTimer { Interval = FollowUpTickInterval };
        _followUpTimer.Tick += OnFollowUpTick;
        _followUpTimer.Start();

        // First tick immediately so the bar and time reflect the real starting
        // value instead of an empty default.
        OnFollowUpTick(null, EventArgs.Empty);
    }

    public void StopFollowUpCountdown()
    {
        if (_followUpTimer is not null)
        {
            _followUpTimer.Stop();
            // The handler is detached and the timer released so a stopped countdown cannot tick
            // again.
            _followUpTimer.Tick -= OnFollowUpTick;
            _followUpTimer = null;
        }

        _followUpState = null;
        _pointerInsideFallback = false;

        if (DataContext is BalloonNotificationViewModel vm)
            vm.HasLiveCounter = false;
    }

    /// <summary>
    /// Sets the balloon width and collapsed state before the window is shown.
    /// </summary>
    public void PrepareSize(bool collapsed)
    {
        // Unlike ApplyCollapsed, this sets the width without measuring or moving the window.
        Width = collapsed ? CollapsedWidth : ExpandedWidth;
        if (DataContext is BalloonNotificationViewModel vm) vm.IsCollapsed = collapsed;
    }

    public bool HasFollowUpCountdown => _followUpState is not null;

    public bool IsFollowUpCollapsed => _followUpState?.IsCollapsed ?? false;

    /// <summary>
    /// A user interaction: expands the collapsed pill.
    /// </summary>
    public bool ExpandFollowUpFromUser()
    {
        // Returns false when no follow-up countdown runs, which lets OnPointerPressed fall through
        // to dismissal.
        if (_followUpState is null) return false;
        _followUpState.Expand(DateTime.UtcNow);
        ApplyCollapsed(false);
        return true;
    }

    private void OnFollowUpTick(object? sender, EventArgs e)
    {
        if (_followUpState is null) return;

        // The state decides expiry, remaining time and collapse from the current time and whether
        // the pointer is over the balloon.
        var tick = _followUpState.Tick(DateTime.UtcNow, IsPointerOverBalloon());

        if (tick.Expired)
        {
            InvokeDismissed();
            CancelPendingTimers();
            Hide();
            return;
        }

        if (DataContext is BalloonNotificationViewModel vm)
            vm.SecondsRemaining = tick.SecondsRemaining;

        var bar = this.FindControl<Border>("CountdownBar");
        if (bar is not null)
        {
            var scale = bar.RenderTransform as ScaleTransform;
            if (scale is null)
            {
                scale = new ScaleTransform(1, 1);
                bar.RenderTransform = scale;
            }
            // A left origin keeps the bar's left edge fixed. For example, a Fraction of 0.4 draws
            // 40% of the width from the left.
            bar.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
            scale.ScaleX = tick.Fraction;
        }

        // If DataContext is not the view model, the comparison is against null and is true, but
        // ApplyCollapsed then returns without acting.
        if (tick.IsCollapsed != (DataContext as BalloonNotificationViewModel)?.IsCollapsed)
            ApplyCollapsed(tick.IsCollapsed);
    }

    private bool IsPointerOverBalloon()
    {
        // Without a native cursor query, hover depends only on enter and exit events. On macOS a
        // set flag is accepted without hit-testing.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) return _pointerInsideFallback;
        // On macOS the pointer-entered flag is trusted once it is set.
        if (_pointerInsideFallback && OperatingSystem.IsMacOS()) return true;

        try
        {
            var (mx, my) = GetCursorPosition();
            // A non-positive RenderScaling is treated as 1.
            var scale = RenderScaling <= 0 ? 1 : RenderScaling;
            var pxW = (int)(Bounds.Width * scale);
            var pxH = (int)(Bounds.Height * scale);
            if (pxW <= 0 || pxH <= 0) return _pointerInsideFallback;
            // Position is in pixels, so Bounds are scaled first. At scaling 1.5, 368×100 DIPs
            // becomes 552×150 px; with the window at (1000, 500), x must lie in [1000, 1552).
            return mx >= Position.X && mx < Position.X + pxW &&
                   my >= Position.Y && my < Position.Y + pxH;
        }
        catch { return _pointerInsideFallback; }
    }

    protected override void OnPointerEntered(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        _pointerInsideFallback = true;
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _pointerInsideFallback = false;
    }

    private void ApplyCollapsed(bool collapsed)
    {
        if (DataContext is not BalloonNotificationViewModel vm) return;

        // The method returns early when the state already matches and the width is within half a
        // DIP of the target.
        if (vm.IsCollapsed == collapsed &&
            Math.Abs(Width - (collapsed ? CollapsedWidth : ExpandedWidth)) < 0.5)
            return;

        var scale = RenderScaling <= 0 ? 1.0 : RenderScaling;
        // The old pixel size is captured from Bounds before Width changes, because Bounds is read
        // again below.
        var oldPxW = (int)(Bounds.Width * scale);
        var oldPxH = (int)(Bounds.Height * scale);

        vm.IsCollapsed = collapsed;
        Width = collapsed ? CollapsedWidth : ExpandedWidth;

        // The collapsed and expanded layouts differ, so the height changes too.
        // Re-pin the window so it stays aligned with its screen anchor.
        InvalidateMeasure();
        // Measuring with unbounded height yields the new layout's natural height; Bounds.Height is
        // the fallback when that is unusable.
        Measure(new Size(Width, double.PositiveInfinity));
        var measuredHeight = DesiredSize.Height;
        if (double.IsNaN(measuredHeight) || measuredHeight <= 0) measuredHeight = Bounds.Height;

        var newPxW = (int)(Width * scale);
        var newPxH = (int)(measuredHeight * scale);
        // If the window has no laid-out size yet, its position is left unchanged.
        if (oldPxW <= 0 || oldPxH <= 0) return;

        // For example, collapsing from 368 to 132 DIPs at scaling 1 gives a horizontal delta of
        // 236. A right anchor moves X right by 236, so the right edge stays where it was.
        Position = new PixelPoint(
            Position.X + HorizontalShift(oldPxW - newPxW),
            Position.Y + VerticalShift(oldPxH - newPxH));
    }

    // Shift the window so the edge it is anchored to stays in place when the
    // box changes size.
    private int HorizontalShift(int delta)
    {
        // Anchors not listed, and a null anchor, fall back to the platform default: half the delta
        // on macOS (centred), the full delta elsewhere (right edge). Integer halving rounds toward
        // zero, so 235 gives 117.
        if (_lastAnchor is { } anchor)
        {
            return anchor switch
            {
                ScreenAnchorKind.TopRight or ScreenAnchorKind.MiddleRight or ScreenAnchorKind.BottomRight => delta,
                ScreenAnchorKind.TopCenter or ScreenAnchorKind.BottomCenter => delta / 2,
                ScreenAnchorKind.TopLeft or ScreenAnchorKind.MiddleLeft or ScreenAnchorKind.BottomLeft => 0,
                _ => OperatingSystem.IsMacOS() ? delta / 2 : delta,
            };
        }

        return OperatingSystem.IsMacOS() ? delta / 2 : delta; // macOS centered top, Windows bottom right
    }

    private int VerticalShift(int delta)
    {
        // Bottom anchors keep the bottom edge and middle anchors split the delta. Top anchors, and
        // macOS by default, leave Y unchanged.
        if (_lastAnchor is { } anchor)
        {
            return anchor switch
            {
                ScreenAnchorKind.BottomLeft or ScreenAnchorKind.BottomCenter or ScreenAnchorKind.BottomRight => delta,
                ScreenAnchorKind.MiddleLeft or ScreenAnchorKind.MiddleRight => delta / 2,
                ScreenAnchorKind.TopLeft or ScreenAnchorKind.TopCenter or ScreenAnchorKind.TopRight => 0,
                _ => OperatingSystem.IsWindows() ? delta : 0,
            };
        }

        return OperatingSystem.IsWindows() ? delta : 0; // Windows bottom right, macOS top
    }

    private async Task AnimateCountdownAsync(TimeSpan duration, System.Threading.CancellationToken ct)
    {
        var bar = this.FindControl<Border>("CountdownBar");
        // A non-positive duration, or a missing bar, leaves the bar untouched.
        if (bar is null || duration <= TimeSpan.Zero) return;

        var scale = bar.RenderTransform as ScaleTransform;
        if (scale is null)
        {
            scale = new ScaleTransform(1, 1);
            bar.RenderTransform = scale;
        }
        bar.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
        scale.ScaleX = 1.0;

        var totalMs = duration.TotalMilliseconds;
        // Progress is counted in 33 ms steps, not measured. For 5 s, the loop runs 152 times (4983
        // < 5000, then 5016), and step k shows 1 − 33k/5000.
        var stepMs = 33.0;
        var elapsedMs = 0.0;

        while (!ct.IsCancellationRequested && elapsedMs < totalMs)
        {
            scale.ScaleX = Math.Max(0, 1.0 - (elapsedMs / totalMs));
            await Task.Delay((int)stepMs);
            elapsedMs += stepMs;
        }
        // A cancelled bar keeps its last width; only a completed run is zeroed.
        if (!ct.IsCancellationRequested) scale.ScaleX = 0.0;
    }

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Buttons and the input box handle their own presses.
        if (e.Source is Button) return;
        // Checking ancestors including the source itself catches presses on the text box's inner
        // parts.
        if (e.Source is Visual v && v.FindAncestorOfType<TextBox>(includeSelf: true) is not null) return;

        // The collapsed pill is the same interactive window: one click expands it.
        if (DataContext is BalloonNotificationViewModel vm && vm.IsCollapsed && ExpandFollowUpFromUser())
            return;

        InvokeDismissed();
        CancelPendingTimers();
        Hide();
    }

    public void PositionOnActiveMonitor(BrasaVik.Abstractions.Settings.BalloonPosition position = BrasaVik.Abstractions.Settings.BalloonPosition.Default)
    {
        // The primary screen is used unless more than one screen exists and one contains the
        // cursor. On platforms where the cursor reads (0, 0), that is the screen containing the
        // origin.
        var screen = Screens.Primary;
        try
        {
            var (mx, my) = GetCursorPosition();
            if (Screens.All.Count > 1)
            {
                var mousePx = new PixelPoint(mx, my);
                foreach (var s in Screens.All)
                {
                    if (s.Bounds.Contains(mousePx)) { screen = s; break; }
                }
            }
        }
        catch { }

        var anchor = ScreenAnchor.FromBalloon(position);
        // Without a screen, nothing moves and _lastAnchor keeps its previous value.
        if (screen is null) return;

        _lastAnchor = anchor;

        if (anchor is { } resolvedAnchor)
        {
            var scaling = screen.Scaling;
            // The 16 DIP margin is converted to pixels for the target screen; at scaling 1.5 it is
            // 24 px.
            var margin = (int)(16 * scaling);
            Position = Positioning.ScreenAnchor.Resolve(resolvedAnchor, screen.WorkingArea, MeasuredSizePx(scaling), margin);
            return;
        }

        PositionForPlatform(screen);
    }

    private Avalonia.PixelSize MeasuredSizePx(double scaling)
    {
        Measure(new Size(Width, double.PositiveInfinity));
        var height = DesiredSize.Height;
        // Height falls back from the measured height, to the current Bounds, to 150 DIPs.
        if (double.IsNaN(height) || height <= 0) height = Bounds.Height > 0 ? Bounds.Height : 150.0;
        return new Avalonia.PixelSize((int)(Width * scaling), (int)(height * scaling));
    }

    public void PositionForPlatform(Screen screen)
    {
        var wa = screen.WorkingArea;
        var scaling = screen.Scaling;
        var widthPx = (int)(Width * scaling);

        if (OperatingSystem.IsMacOS())
        {
            // This centres the window horizontally. At scaling 2 with a 1440 px working width, 368
            // DIPs is 736 px, so X = wa.X + 352 and Y sits 16 px below the top.
            Position = new PixelPoint(
                wa.X + (wa.Width - widthPx) / 2,
                wa.Y + (int)(8 * scaling));
        }
        else if (OperatingSystem.IsWindows())
        {
            // Collapsed pill is shorter than the expanded card: anchor its bottom
            // edge to the corner.
            var heightPx = (DataContext as BalloonNotificationViewModel)?.IsCollapsed == true
                ? MeasuredSizePx(scaling).Height
                : (int)(150 * scaling);
            // The window sits 16 DIPs from the right edge, with its bottom flush to the working
            // area.
            Position = new PixelPoint(
                wa.X + wa.Width - widthPx - (int)(16 * scaling),
                wa.Y + wa.Height - heightPx);
        }
        else // Linux and others
        {
            Position = new PixelPoint(
                wa.X + wa.Width - widthPx - (int)(16 * scaling),
                wa.Y + (int)(8 * scaling));
        }
    }

    // Read the cursor position through native APIs, since Avalonia's pointer
    // events only fire while the pointer is over this window. Returns (0, 0)
    // when no native API is available.
    private static (int x, int y) GetCursorPosition()
    {
        if (OperatingSystem.IsMacOS()) return GetCursorPositionMacOS();
        if (OperatingSystem.IsWindows()) return GetCursorPositionWindows();
        return (0, 0);
    }

    // CGEventGetLocation returns global display coordinates with the origin at
    // the top-left of the main display.
    private static (int x, int y) GetCursorPositionMacOS()
    {
        // A null source yields an event used only to read the current location; the finally block
        // releases it.
        var evt = CGEventCreate(IntPtr.Zero);
        try
        {
            var loc = CGEventGetLocation(evt);
            // Fractional coordinates are truncated toward zero.
            return ((int)loc.X, (int)loc.Y);
        }
        finally
        {
            CFRelease(evt);
        }
    }

    private static (int x, int y) GetCursorPositionWindows()
    {
        if (GetCursorPos(out var point))
            return (point.X, point.Y);

        // A failed GetCursorPos reports the origin, like unsupported platforms.
        return (0, 0);
    }

    // In remote-desktop sessions on Windows the entrance animation is skipped
    // and the content is shown at once.
    private static bool IsRemoteSession() => OperatingSystem.IsWindows() && GetSystemMetrics(SM_REMOTESESSION) != 0;
}
