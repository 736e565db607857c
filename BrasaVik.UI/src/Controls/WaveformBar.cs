/*
 * Draws one vertical bar per entry of WaveformData on a Canvas. Each bar's height and opacity come
 * from its level clamped to 0–1, and its color comes from a three-stop gradient picked by BarState
 * (and, for Ready, by light or dark theme). Any change to the data, the state, the bounds or the
 * theme reruns Render. Render reuses the existing Rectangles and brushes when the bar count (and,
 * for brushes, the state and theme) is unchanged, and rebuilds them otherwise.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.UI.Controls;

public partial class WaveformBar : UserControl
{
    public static readonly StyledProperty<float[]?> WaveformDataProperty =
        AvaloniaProperty.Register<WaveformBar, float[]?>(nameof(WaveformData));

    public static readonly StyledProperty<OverlayState> BarStateProperty =
        AvaloniaProperty.Register<WaveformBar, OverlayState>(nameof(BarState), OverlayState.Ready);

    /// <summary>
    /// Gradient-stop colors per state. Within each gradient, bar index linearly interpolates
    /// across the [start → mid → end] stops.
    /// </summary>
    private static readonly Color ListenStart = Color.FromRgb(0xFF, 0x8A, 0x6B);
    private static readonly Color ListenMid = Color.FromRgb(0xFF, 0x6B, 0x47);
    private static readonly Color ListenEnd = Color.FromRgb(0xFF, 0x56, 0x30);

    // Processing: warm gold family.
    private static readonly Color ProcessStart = Color.FromRgb(0xF2, 0xC1, 0x4E);
    private static readonly Color ProcessMid = Color.FromRgb(0xE8, 0xA8, 0x2E);
    private static readonly Color ProcessEnd = Color.FromRgb(0xF2, 0xC1, 0x4E);

    // Done: green.
    private static readonly Color DoneStart = Color.FromRgb(0xD4, 0xFA, 0x6F);
    private static readonly Color DoneMid = Color.FromRgb(0xC5, 0xF7, 0x4F);
    private static readonly Color DoneEnd = Color.FromRgb(0xAE, 0xDB, 0x3F);

    // Ready: neutral gray ramp, with separate dark- and light-theme variants.
    private static readonly Color ReadyStartDark = Color.FromRgb(0x9C, 0x9C, 0x95);
    private static readonly Color ReadyMidDark = Color.FromRgb(0xC0, 0xC0, 0xB8);
    private static readonly Color ReadyEndDark = Color.FromRgb(0x9C, 0x9C, 0x95);

    private static readonly Color ReadyStartLight = Color.FromRgb(0x6B, 0x6B, 0x66);
    private static readonly Color ReadyMidLight = Color.FromRgb(0x0E, 0x0E, 0x0C);
    private static readonly Color ReadyEndLight = Color.FromRgb(0x6B, 0x6B, 0x66);

    // Error: red.
    private static readonly Color ErrorStart = Color.FromRgb(0xFB, 0x71, 0x85);
    private static readonly Color ErrorMid = Color.FromRgb(0xEF, 0x44, 0x44);
    private static readonly Color ErrorEnd = Color.FromRgb(0xFB, 0x71, 0x85);

    private Canvas? _canvas;
    private Rectangle[]? _bars;
    private IBrush[]? _barBrushes;
    /// <summary>
    /// Together with _lastBrushIsDark and the array length, this is the cache key for _barBrushes.
    /// On the first call _barBrushes is null, so brushes are built whatever these initial values
    /// are.
    /// </summary>
    private OverlayState _lastBrushState = (OverlayState)(-1);
    private bool _lastBrushIsDark = true;

    public float[]? WaveformData
    {
        get => GetValue(WaveformDataProperty);
        set => SetValue(WaveformDataProperty, value);
    }

    public OverlayState BarState
    {
        get => GetValue(BarStateProperty);
        set => SetValue(BarStateProperty, value);
    }

    public WaveformBar()
    {
        InitializeComponent();
        _canvas = this.FindControl<Canvas>("WaveformCanvas");

        // Render returns early while there is no data or size, so the first visible draw comes
        // from a later data or Bounds change.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WaveformDataProperty
                || e.Property == BarStateProperty
                || e.Property == Visual.BoundsProperty)
            {
                Render();
            }
        };

        ActualThemeVariantChanged += (_, _) =>
        {
            Render();
        };
    }

    private static Color LerpColor(Color a, Color b, float t)
    {
        // Clamping keeps each channel between the two endpoints, so the byte casts cannot wrap.
        // For example, red from 0xFF to 0x6B at t=0.5 gives 255 + (107 − 255) × 0.5 = 181.
        t = System.Math.Clamp(t, 0f, 1f);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>3-stop interpolation: t=0 → start, t=0.5 → mid, t=1 → end.</summary>
    private static Color GradientAt(Color start, Color mid, Color end, float t)
    {
        // t=0.25 becomes LerpColor(start, mid, 0.5) and t=0.75 becomes LerpColor(mid, end, 0.5).
        // t=0.5 takes the second branch and yields exactly mid.
        return t < 0.5f ? LerpColor(start, mid, t * 2f) : LerpColor(mid, end, (t - 0.5f) * 2f);
    }

    private void BuildBrushes(int barCount, OverlayState state)
    {
        // With no application or theme, this falls back to dark. Any variant other than Light
        // counts as dark.
        var isDark = (Avalonia.Application.Current?.ActualThemeVariant ?? ThemeVariant.Dark)
            != ThemeVariant.Light;
        // Reuses the existing brushes only when bar count, state and theme all match the last
        // build.
        if (_barBrushes is not null && _barBrushes.Length == barCount
            && _lastBrushState == state && _lastBrushIsDark == isDark)
            return;
        _lastBrushState = state;
        _lastBrushIsDark = isDark;

        _barBrushes = new IBrush[barCount];
        // Any state not listed here gets the Listen colors.
        var (start, mid, end) = state switch
        {
            OverlayState.Ready => isDark
                ? (ReadyStartDark, ReadyMidDark, ReadyEndDark)
                : (ReadyStartLight, ReadyMidLight, ReadyEndLight),
            OverlayState.Processing => (ProcessStart, ProcessMid, ProcessEnd),
            OverlayState.Done => (DoneStart, DoneMid, DoneEnd),
            OverlayState.Error => (ErrorStart, ErrorMid, ErrorEnd),
            _ => (ListenStart, ListenMid, ListenEnd),
        };

        for (var i = 0; i < barCount; i++)
        {
            // Spreads bars evenly over 0..1: with 5 bars, t is 0, 0.25, 0.5, 0.75 and 1. A single
            // bar takes the mid color.
            var t = barCount > 1 ? (float)i / (barCount - 1) : 0.5f;
            var color = GradientAt(start, mid, end, t);
            _barBrushes[i] = new SolidColorBrush(color);
        }
    }

    private void Render()
    {
        if (_canvas is null || WaveformData is not { } data || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        var barCount = data.Length;
        if (barCount == 0) return;

        // `Bounds` is in DIPs; geometry is quantized in physical pixels at the current
        // RenderScaling so bars land on device pixels, then converted back to DIPs.
        var canvasWidthDip = Bounds.Width;
        var canvasHeightDip = Bounds.Height;
        var renderScaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        // A non-positive scaling would make every size zero or negative, so it is treated as 1.
        if (renderScaling <= 0) renderScaling = 1.0;

        var canvasWidth = canvasWidthDip * renderScaling;
        var canvasHeight = canvasHeightDip * renderScaling;
        // The gap is about one DIP rounded to whole pixels, never below 1 px; at scaling 1.5 it is
        // 2 px.
        var gapPx = System.Math.Max(1.0, System.Math.Round(1.0 * renderScaling));

        BuildBrushes(barCount, BarState);

        // Rectangles are recreated only when the bar count changes; otherwise the same ones are
        // restyled below.
        if (_bars is null || _bars.Length != barCount)
        {
            _canvas.Children.Clear();
            _bars = new Rectangle[barCount];
            for (var i = 0; i < barCount; i++)
            {
                _bars[i] = new Rectangle
                {
                    RadiusX = 1,
                    RadiusY = 1,
                };
                _canvas.Children.Add(_bars[i]);
            }
        }

        for (var i = 0; i < barCount; i++)
        {
            var level = System.Math.Clamp(data[i], 0f, 1f);

            // Cumulative-boundary positioning so adjacent cells tile exactly in physical px;
            // the visible gap is taken from each bar's right edge.
            var colLeft = System.Math.Round(i * canvasWidth / barCount);
            var colRight = System.Math.Round((i + 1) * canvasWidth / barCount);
            var barWidthPx = System.Math.Max(1.0, colRight - colLeft - gapPx);
            // A floor of 2 px keeps silent bars visible, and the next line centres each bar
            // vertically.
            var barHeightPx = System.Math.Max(2.0, System.Math.Round(level * canvasHeight));
            var topPx = System.Math.Round((canvasHeight - barHeightPx) / 2.0);

            _bars[i].Width = barWidthPx / renderScaling;
            _bars[i].Height = barHeightPx / renderScaling;
            // BuildBrushes has just ensured this array exists with barCount entries.
            _bars[i].Fill = _barBrushes![i];
            // Near-silent bars (below 0.01) are dimmed to 0.3. Others range from 0.7 to 1.0; for
            // example, level 0.5 gives 0.85.
            _bars[i].Opacity = level < 0.01 ? 0.3 : 0.7 + level * 0.3;
            Canvas.SetLeft(_bars[i], colLeft / renderScaling);
            Canvas.SetTop(_bars[i], topPx / renderScaling);
        }
    }
}
