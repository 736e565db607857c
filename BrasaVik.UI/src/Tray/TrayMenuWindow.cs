/*
 * Shows a popup tray menu as a chain of borderless topmost windows, with one window for each
 * submenu level. The root window is built from a TrayMenuModel and placed near the cursor, using
 * that monitor's scale and working area. Each row becomes a control whose hover and press handlers
 * open child windows, run actions or close the menu. Child windows share the root reference and
 * one window list, copy the parent's scale and work area, and anchor to the parent row. Every
 * deactivation is routed to the root, which closes the whole chain and raises Dismissed once no
 * window in it is active.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrasaVik.Core.Tray;

namespace BrasaVik.UI.Tray;

/// <summary>
/// Borderless always-on-top menu window with real submenus (each level its own window).
/// Placement coordinates are physical pixels; Win32 SetWindowPos is used to keep the window topmost.
/// </summary>
public sealed class TrayMenuWindow : Window
{
    /// <summary>
    /// MenuWidth is also the minimum width, and OnLayoutPlace treats any narrower Bounds as a
    /// window that has not been measured yet.
    /// </summary>
    private const double MenuWidth = 280;
    private const double MaxMenuWidth = 620;
    /// <summary>
    /// Row heights and vertical padding are in DIPs. ComputeHeight sums them, so the height is
    /// fixed by the model and only the width sizes to content.
    /// </summary>
    private const double ItemH = 34, HeaderH = 30, SepH = 9, PadV = 6;
    private const int SubmenuHoverDelayMs = 220;
    private const int DismissCheckDelayMs = 120;

    private static readonly Color BgColor = Color.FromRgb(32, 32, 46);
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.FromRgb(230, 230, 240));
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.FromRgb(150, 150, 165));
    private static readonly IBrush AccentBrush = new SolidColorBrush(Color.FromRgb(130, 170, 255));
    private static readonly IBrush HoverBrush = new SolidColorBrush(Color.FromRgb(55, 55, 78));
    private static readonly IBrush SepBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));

    private readonly TrayMenuModel _model;
    /// <summary>
    /// The top-level window. Children receive it in their constructor so that dismissal and
    /// CloseAll always run on one instance.
    /// </summary>
    private readonly TrayMenuWindow _root;
    /// <summary>
    /// One list is shared by the root and every open descendant, in the order they opened.
    /// CloseChild removes entries and the root's CloseAll clears it.
    /// </summary>
    private readonly List<TrayMenuWindow> _chain;

    /// <summary>
    /// This is the number of physical pixels per DIP, used to convert measured widths and heights
    /// for the positioner.
    /// </summary>
    private double _scaling = 1.0;
    private TrayWorkArea _wa;
    private TrayMenuWindow? _child;
    private DispatcherTimer? _hoverTimer;
    private DispatcherTimer? _dismissTimer;
    /// <summary>
    /// Maps a measured width in DIPs to a physical screen position. While it is null, OnLayoutPlace
    /// does nothing.
    /// </summary>
    private Func<double, PixelPoint>? _reposition;
    /// <summary>
    /// Starts at -1 so the first real measured width always counts as a change and gets placed.
    /// </summary>
    private double _lastPlacedWidth = -1;

    public event Action? Dismissed;
    public double MenuHeightDip { get; }

    public TrayMenuWindow(TrayMenuModel model) : this(model, null, null) { }

    private TrayMenuWindow(TrayMenuModel model, TrayMenuWindow? root, List<TrayMenuWindow>? chain)
    {
        _model = model;
        // The public constructor passes null, so that window becomes its own root and starts a new
        // chain.
        _root = root ?? this;
        _chain = chain ?? new List<TrayMenuWindow>();
        _chain.Add(this);
        // Example: a header, two items and a separator give 6*2 + 30 + 34*2 + 9 = 119 DIPs.
        MenuHeightDip = ComputeHeight(model);
        Height = MenuHeightDip;
        MinWidth = MenuWidth;
        MaxWidth = MaxMenuWidth;
        // Width follows the content but is clamped between MinWidth 280 and MaxWidth 620.
        SizeToContent = SizeToContent.Width;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;

        var stack = new StackPanel { Margin = new Thickness(0, PadV, 0, PadV) };
        foreach (var row in model.Rows)
            stack.Children.Add(BuildRow(row));
        Content = new Border
        {
            Background = new SolidColorBrush(BgColor, 1.0),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = SepBrush,
            Child = stack,
        };

        // Deactivated fires first when focus moves to another window; the check runs shortly after
        // so the new focus / a chained submenu window is already known.
        Deactivated += (_, _) => _root.ScheduleDismissCheck();
    }

    /// <summary>Opens the menu at the cursor position, flipping/clamping to stay inside the work area.</summary>
    public void ShowAtCursor(int cursorX, int cursorY)
    {
        // Falls back to the primary screen and then to the first known screen. With no screen at
        // all, the defaults below are used.
        var screen = Screens.ScreenFromPoint(new PixelPoint(cursorX, cursorY)) ?? Screens.Primary ?? (Screens.All.Count > 0 ? Screens.All[0] : null);
        var avaloniaScale = screen?.Scaling ?? 1.0;
        // The OS DPI of the monitor under the cursor is authoritative for the manifest's per-monitor
        // model (Avalonia's Scaling can lag the physical monitor when the window opens on another
        // screen). Use it whenever it disagrees with Avalonia's value.
        var win32Scale = Win32MonitorScale(cursorX, cursorY);
        // Example: Avalonia reports 1.0 while Win32 reports 1.5, so 1.5 is used. A Win32 result of
        // 0 (not Windows, or a failed call) keeps Avalonia's value.
        _scaling = win32Scale > 0 && Math.Abs(win32Scale - avaloniaScale) > 0.01 ? win32Scale : avaloniaScale;
        var wa = screen?.WorkingArea;
        // Without a working area, a 1920x1080 area at the origin is assumed.
        _wa = wa.HasValue
            ? new TrayWorkArea(wa.Value.X, wa.Value.Y, wa.Value.Width, wa.Value.Height)
            : new TrayWorkArea(0, 0, 1920, 1080);

        // The cursor coordinates are captured, but _scaling and _wa are read each time the
        // delegate runs.
        _reposition = w =>
        {
            var p = TrayMenuPositioner.PlaceRoot(cursorX, cursorY, w, MenuHeightDip, _scaling, _wa);
            return new PixelPoint(p.X, p.Y);
        };

        ShowAndReposition();
        Activate();
        // Activate() on Windows only flashes the taskbar button; SetForegroundWindow is required so
        // the menu accepts input without a second click.
        if (OperatingSystem.IsWindows())
        {
            var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (handle != IntPtr.Zero)
                SetForegroundWindow(handle);
        }
    }

    private void ShowAndReposition()
    {
        // Starts far offscreen so the first layout at an unmeasured width is not seen in the wrong
        // place.
        Position = new PixelPoint(-32000, -32000);
        // The handler stays subscribed. Later layout passes are filtered by the width checks in
        // OnLayoutPlace.
        LayoutUpdated += OnLayoutPlace;
        Show();
    }

    private void OnLayoutPlace(object? sender, EventArgs e)
    {
        var reposition = _reposition;
        if (reposition is null)
            return;
        var w = Bounds.Width;
        if (w < MenuWidth - 0.5)
            return; // still measuring
        // Re-placement happens only when the width changes by half a DIP or more, for example when
        // content finishes measuring wider.
        if (Math.Abs(w - _lastPlacedWidth) < 0.5)
            return; // no width change; avoid re-placing on every layout pass
        _lastPlacedWidth = w;
        Position = reposition(w);
        // Topmost is reasserted after every move.
        ForceTopmost();
    }

    /// <summary>
    /// This can be called on any level and always tears down the whole chain from the root.
    /// </summary>
    public void CloseMenu() => _root.CloseAll();

    // ------------------------------------------------------------------ sizing

    private static double ComputeHeight(TrayMenuModel model)
    {
        // Top and bottom padding come first, then each row adds the height for its kind. Rows that
        // are neither separators nor headers count as items.
        double h = PadV * 2;
        foreach (var row in model.Rows)
            h += row.Kind == TrayRowKind.Separator ? SepH : row.Kind == TrayRowKind.Header ? HeaderH : ItemH;
        return h;
    }

    // ------------------------------------------------------------------ row factory

    private Control BuildRow(TrayMenuRow row)
    {
        if (row.Kind == TrayRowKind.Separator)
        {
            // A fixed-height spacer that holds a one-pixel line inset 10 DIPs on each side.
            return new Border
            {
                Height = SepH,
                Child = new Border { Height = 1, Margin = new Thickness(10, 4), Background = SepBrush },
            };
        }
        if (row.Kind == TrayRowKind.Header)
        {
            return new Border
            {
                Height = HeaderH,
                Padding = new Thickness(14, 0),
                Child = new TextBlock { Text = row.Label, Foreground = DimBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            };
        }

        var icon = TrayMenuIcons.Get(row.IconKey);
        // The columns hold the check mark, icon, label, shortcut and submenu arrow. Example: a
        // submenu row without an icon gets "20,0,*,Auto,14".
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"20,{(icon is null ? "0" : "24")},*,Auto,{(row.Kind == TrayRowKind.Submenu ? "14" : "0")}"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Check and radio rows both show the same check mark when IsChecked is set.
        if ((row.Kind == TrayRowKind.Check || row.Kind == TrayRowKind.Radio) && row.IsChecked)
        {
            var check = new TextBlock { Text = "✓", Foreground = AccentBrush, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(check, 0);
            grid.Children.Add(check);
        }

        if (icon is not null)
        {
            // The Viewbox scales the icon geometry into 16x16. The path is only stroked, dimmed
            // for disabled rows.
            var glyph = new Viewbox
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = false,
                Child = new Avalonia.Controls.Shapes.Path
                {
                    Data = icon,
                    Stroke = row.IsEnabled ? TextBrush : DimBrush,
                    StrokeThickness = 1.6,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    Fill = null,
                },
            };
            Grid.SetColumn(glyph, 1);
            grid.Children.Add(glyph);
        }

        var label = new TextBlock
        {
            Text = row.Label,
            Foreground = row.IsEnabled ? TextBrush : DimBrush,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(label, 2);
        grid.Children.Add(label);

        if (!string.IsNullOrEmpty(row.Shortcut))
        {
            var sc = new TextBlock { Text = row.Shortcut, Foreground = DimBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(sc, 3);
            grid.Children.Add(sc);
        }
        if (row.Kind == TrayRowKind.Submenu)
        {
            var arrow = new TextBlock { Text = "›", Foreground = DimBrush, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(arrow, 4);
            grid.Children.Add(arrow);
        }

        var rowBorder = new Border
        {
            Height = ItemH,
            Padding = new Thickness(14, 0),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(4, 0),
            Child = grid,
            IsEnabled = row.IsEnabled,
        };

        if (!string.IsNullOrEmpty(row.Tooltip))
            ToolTip.SetTip(rowBorder, row.Tooltip);

        // Disabled rows get no handlers, so they never highlight or activate, and hovering them
        // leaves any open child window open.
        if (!row.IsEnabled)
            return rowBorder;

        rowBorder.PointerEntered += (_, _) =>
        {
            rowBorder.Background = HoverBrush;
            CancelHoverTimer();
            // A submenu row without children behaves like a plain item on hover and closes any
            // open child.
            if (row.Kind == TrayRowKind.Submenu && row.HasChildren)
                ScheduleSubmenu(row, rowBorder);
            else
                CloseChild();
        };
        rowBorder.PointerExited += (_, _) => rowBorder.Background = Brushes.Transparent;
        // Pressing a submenu row opens it at once, skipping the hover delay, and calls OnActivate
        // before the child opens. Any other row runs its action and then closes every window.
        rowBorder.PointerPressed += (_, _) =>
        {
            if (row.Kind == TrayRowKind.Submenu && row.HasChildren)
            {
                CancelHoverTimer();
                row.OnActivate?.Invoke();
                OpenSubmenu(row, rowBorder);
                return;
            }
            row.OnActivate?.Invoke();
            _root.CloseAll();
        };
        return rowBorder;
    }

    // ------------------------------------------------------------------ submenu chain

    private void ScheduleSubmenu(TrayMenuRow row, Border rowBorder)
    {
        // Each window has at most one pending hover timer, so moving across rows restarts the
        // delay.
        CancelHoverTimer();
        _hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SubmenuHoverDelayMs) };
        // The tick cancels its own timer first, so the submenu opens only once per hover.
        _hoverTimer.Tick += (_, _) => { CancelHoverTimer(); OpenSubmenu(row, rowBorder); };
        _hoverTimer.Start();
    }

    private void CancelHoverTimer()
    {
        _hoverTimer?.Stop();
        _hoverTimer = null;
    }

    private void OpenSubmenu(TrayMenuRow row, Border rowBorder)
    {
        // Children are resolved at open time. An empty list opens nothing and leaves any current
        // child open.
        var children = row.ResolveChildren();
        if (children.Count == 0)
            return;
        CloseChild(); // replace any previously open child

        var childModel = new TrayMenuModel { Rows = children };
        // The child adds itself to the root's shared chain in its constructor.
        var child = new TrayMenuWindow(childModel, _root, _chain);
        // Scale and work area are inherited instead of measured again, so every level uses the
        // same monitor geometry.
        child._scaling = _scaling;
        child._wa = _wa;

        // Screen-space geometry of the parent row, captured once: the child anchors to the right
        // edge (flipping to the left if it does not fit) at the row's top.
        var topLeft = rowBorder.PointToScreen(new Point(0, 0));
        // This is the right edge of the row in physical pixels. Example: a row 272 DIPs wide at
        // scale 1.5 starting at x=100 gives 100 + 408 = 508.
        int rightX = topLeft.X + (int)Math.Ceiling(rowBorder.Bounds.Width * _scaling);

        child._reposition = w =>
        {
            var p = TrayMenuPositioner.PlaceSubmenu(rightX, topLeft.X, topLeft.Y, w, child.MenuHeightDip, _scaling, _wa);
            return new PixelPoint(p.X, p.Y);
        };
        _child = child;
        child.ShowAndReposition();
        // Activating the child deactivates the parent and schedules a dismiss check. By the time
        // it runs, the child is active, so the chain stays open.
        child.Activate();
    }

    private void CloseChild()
    {
        var child = _child;
        if (child is null)
            return;
        _child = null;
        // The recursion closes the deepest window first, then each parent removes its own child
        // from the chain.
        child.CloseChild(); // grandchildren first
        _chain.Remove(child);
        child.Close();
    }

    // ------------------------------------------------------------------ dismissal

    private void ScheduleDismissCheck()
    {
        // Only the root runs the check, so deactivations from any level share one timer.
        if (!ReferenceEquals(this, _root))
        {
            _root.ScheduleDismissCheck();
            return;
        }
        // Restarting the timer merges a burst of deactivations into one check, 120 ms after the
        // last one.
        _dismissTimer?.Stop();
        _dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DismissCheckDelayMs) };
        _dismissTimer.Tick += (_, _) =>
        {
            _dismissTimer?.Stop();
            _dismissTimer = null;
            var anyActive = false;
            // The menu stays open while any window in the chain, at any level, holds activation.
            foreach (var w in _chain)
            {
                if (w.IsActive)
                {
                    anyActive = true;
                    break;
                }
            }
            if (!anyActive)
                CloseAll();
        };
        _dismissTimer.Start();
    }

    private void CloseAll()
    {
        if (!ReferenceEquals(this, _root))
        {
            _root.CloseAll();
            return;
        }
        // An empty chain means everything is already closed, so a second call does not raise
        // Dismissed again.
        if (_chain.Count == 0)
            return;
        _dismissTimer?.Stop();
        _dismissTimer = null;
        // Close the whole chain first so no Dismissed handler sees a half-open hierarchy.
        foreach (var w in _chain.ToArray())
        {
            // Stops pending hover timers so no submenu opens during teardown.
            w.CancelHoverTimer();
            // Exceptions from Close are ignored so the remaining windows still get closed.
            try { w.Close(); } catch { }
        }
        _chain.Clear();
        // Raised only after the chain is cleared, and only from the root.
        Dismissed?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape on any level closes the whole menu and stops further key handling.
        if (e.Key == Key.Escape)
        {
            _root.CloseAll();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // A window closed through CloseChild stops its own timers here, because the root's
        // teardown loop does not reach it.
        CancelHoverTimer();
        _dismissTimer?.Stop();
        _dismissTimer = null;
        base.OnClosed(e);
    }

    // ------------------------------------------------------------------ Win32 DPI / placement

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [System.Runtime.InteropServices.DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Flags for SetWindowPos in ForceTopmost: keep size and position, do not activate, and show
    /// the window.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    /// <summary>
    /// A handle value of -1 is the HWND_TOPMOST insert-after marker for SetWindowPos.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new(-1);

    /// <summary>
    /// Matches the two-int layout of the Win32 POINT passed by value to MonitorFromPoint.
    /// </summary>
    private struct POINT
    {
        public int X, Y;
    }

    /// <summary>Scale of the monitor that contains the given physical point; 0 when Win32 is unavailable.</summary>
    private static double Win32MonitorScale(int x, int y)
    {
        if (!OperatingSystem.IsWindows())
            return 0;
        try
        {
            // The nearest-monitor flag ensures a monitor is returned even for a point outside
            // every screen.
            var monitor = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
            // Effective DPI is divided by 96, so 144 DPI gives 1.5. Only the horizontal DPI is
            // used, and a nonzero HRESULT or a zero DPI falls through to 0.
            if (GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out var dpiX, out var _) == 0 && dpiX > 0)
                return dpiX / 96.0;
        }
        catch { }
        return 0;
    }

    private void ForceTopmost()
    {
        if (!OperatingSystem.IsWindows())
            return;
        // Without a native handle, for example before the window exists, the call is skipped.
        var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle != IntPtr.Zero)
            _ = SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
    }
}
