using Avalonia;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.Positioning;

/// <summary>
/// Shared 3×3 grid anchor resolver for transient windows.
/// Returns the top-left pixel coordinate at which a window of a given
/// size should be placed on a screen's working area so that the window
/// sits at the requested 3×3 anchor with <paramref name="marginPx"/>
/// pixels of inset from the work-area edge.
///
/// <para>
/// <b>Why ScreenAnchor and not MonitorPlacement:</b> transient HUDs
/// (pill, balloon) need *anchored* placement — they sit at a fixed
/// margin from the work-area bounds no matter where the cursor is —
/// whereas MonitorPlacement centers a window on the monitor under the
/// cursor. The two helpers are orthogonal and both stay in use:
/// MonitorPlacement for Setup / history / picker, ScreenAnchor for
/// the bubble + balloon.
/// </para>
///
/// <para>
/// <b>Coordinates:</b> input <see cref="PixelRect"/> is the work area
/// in physical pixels; output <see cref="PixelPoint"/> is the top-left
/// in physical pixels. The caller is responsible for converting back
/// to DIPs if the window's <c>Position</c> is set in DIP units, or
/// passing <see cref="PixelPoint"/> directly when the window's resolved
/// scaling matches the monitor's.
/// </para>
/// </summary>
public static class ScreenAnchor
{
    /// <summary>
    /// Resolves a 3×3 anchor to a top-left pixel point.
    /// </summary>
    /// <param name="anchor">Target anchor (e.g. <c>BottomRight</c>).</param>
    /// <param name="workArea">
    /// Monitor work area in physical pixels (excludes taskbar / dock).
    /// Origin is the work-area's top-left in *virtual screen* coords,
    /// not relative to the monitor — this is what
    /// <c>Screen.WorkingArea</c> already gives us.
    /// </param>
    /// <param name="sizePx">Window size in physical pixels.</param>
    /// <param name="marginPx">Inset from the work-area edge in physical pixels.</param>
    public static PixelPoint Resolve(
        ScreenAnchorKind anchor,
        PixelRect workArea,
        PixelSize sizePx,
        int marginPx)
    {
        // Center of the work area (independent of size) — used by the
        // three center anchors and as the starting point for the
        // mixed-axis cases below.
        var centerX = workArea.X + (workArea.Width  - sizePx.Width)  / 2;
        // Integer division floors odd slack: workArea height 1081, window 100 gives centerY = Y +
        // 490.
        var centerY = workArea.Y + (workArea.Height - sizePx.Height) / 2;

        var leftX   = workArea.X + marginPx;
        // With a window wider than workArea minus margin, rightX falls left of leftX and may land
        // off the work area; no clamping is applied.
        var rightX  = workArea.X + workArea.Width  - sizePx.Width  - marginPx;
        var topY    = workArea.Y + marginPx;
        // Example: workArea Y 0, height 1040, window 80, margin 16 gives bottomY 944.
        var bottomY = workArea.Y + workArea.Height - sizePx.Height - marginPx;

        // Any kind not listed, including a center value, falls back to centering on both axes.
        return anchor switch
        {
            ScreenAnchorKind.TopLeft      => new PixelPoint(leftX,   topY),
            ScreenAnchorKind.TopCenter    => new PixelPoint(centerX, topY),
            ScreenAnchorKind.TopRight     => new PixelPoint(rightX,  topY),
            ScreenAnchorKind.MiddleLeft   => new PixelPoint(leftX,   centerY),
            ScreenAnchorKind.MiddleRight  => new PixelPoint(rightX,  centerY),
            ScreenAnchorKind.BottomLeft   => new PixelPoint(leftX,   bottomY),
            ScreenAnchorKind.BottomCenter => new PixelPoint(centerX, bottomY),
            ScreenAnchorKind.BottomRight  => new PixelPoint(rightX,  bottomY),
            _                             => new PixelPoint(centerX, centerY),
        };
    }

    /// <summary>
    /// Maps the user-facing <see cref="OverlayPosition"/> setting to a
    /// concrete 3×3 anchor.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> for <see cref="OverlayPosition.CursorFollow"/>
    /// — the bubble then runs its legacy cursor-tracking path instead
    /// of being anchored — and for any value without an edge or corner
    /// slot. For the eight edge and corner values, returns the
    /// matching <see cref="ScreenAnchorKind"/>.
    /// </returns>
    public static ScreenAnchorKind? FromOverlay(OverlayPosition position) => position switch
    {
        OverlayPosition.TopLeft      => ScreenAnchorKind.TopLeft,
        OverlayPosition.TopCenter    => ScreenAnchorKind.TopCenter,
        OverlayPosition.TopRight     => ScreenAnchorKind.TopRight,
        OverlayPosition.MiddleLeft   => ScreenAnchorKind.MiddleLeft,
        OverlayPosition.MiddleRight  => ScreenAnchorKind.MiddleRight,
        OverlayPosition.BottomLeft   => ScreenAnchorKind.BottomLeft,
        OverlayPosition.BottomCenter => ScreenAnchorKind.BottomCenter,
        OverlayPosition.BottomRight  => ScreenAnchorKind.BottomRight,
        _                            => null,
    };

    /// <summary>
    /// Maps the user-facing <see cref="BalloonPosition"/> setting to a
    /// concrete 3×3 anchor (eight usable values; center slot has no
    /// matching <see cref="BalloonPosition"/>).
    /// </summary>
    public static ScreenAnchorKind? FromBalloon(BalloonPosition position) => position switch
    {
        BalloonPosition.TopLeft      => ScreenAnchorKind.TopLeft,
        BalloonPosition.TopCenter    => ScreenAnchorKind.TopCenter,
        BalloonPosition.TopRight     => ScreenAnchorKind.TopRight,
        BalloonPosition.MiddleLeft   => ScreenAnchorKind.MiddleLeft,
        BalloonPosition.MiddleRight  => ScreenAnchorKind.MiddleRight,
        BalloonPosition.BottomLeft   => ScreenAnchorKind.BottomLeft,
        BalloonPosition.BottomCenter => ScreenAnchorKind.BottomCenter,
        BalloonPosition.BottomRight  => ScreenAnchorKind.BottomRight,
        _                            => null,
    };
}
