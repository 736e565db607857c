using Avalonia;
using Avalonia.Controls;

namespace BrasaVik.UI.Views;

/// <summary>Positions picker windows on the monitor an activation targeted.</summary>
internal static class WindowPositioning
{
    /// <summary>
    /// Centers the window on the screen its anchor (a global cursor position) falls on,
    /// falling back to the primary display when the anchor is absent or unknown.
    /// Uses the client size because callers size the ClientSize.
    /// </summary>
    public static void CenterOnActiveMonitor(Window window, PixelPoint? cursorAnchor)
    {
        var screens = window.Screens;
        Avalonia.Platform.Screen? screen = null;
        // With one screen the search would find nothing new, so it is skipped and the primary
        // display is used directly.
        if (cursorAnchor is { } anchor && screens.All.Count > 1)
        {
            foreach (var candidate in screens.All)
            {
                if (candidate.Bounds.Contains(anchor))
                {
                    screen = candidate;
                    break;
                }
            }
        }

        // Covers an anchor outside every screen's bounds as well as no anchor; if Primary is null
        // the first listed screen is used.
        screen ??= screens.Primary ?? (screens.All.Count > 0 ? screens.All[0] : null);
        if (screen is null)
        {
            return;
        }

        var area = screen.WorkingArea;
        // Converts the logical client size to device pixels with the target screen's scaling, so a
        // 400-wide client at 1.5 scaling occupies 600 pixels.
        var frame = PixelSize.FromSize(window.ClientSize, screen.Scaling);
        window.Position = new PixelPoint(
            area.X + (area.Width - frame.Width) / 2,
            area.Y + (area.Height - frame.Height) / 2);
    }

    /// <summary>
    /// Center of the window's frame in global pixels, or <c>null</c> when it is closed
    /// (or not visible). Frame size comes from client size: callers set ClientSize
    /// before asking.
    /// </summary>
    public static PixelPoint? CenterOf(Window window)
    {
        if (window is null || !window.IsVisible)
        {
            return null;
        }

        // Uses the window's own render scaling, which can differ from the scaling applied when it
        // was positioned.
        var frame = PixelSize.FromSize(window.ClientSize, window.RenderScaling);
        return new PixelPoint(
            window.Position.X + frame.Width / 2,
            window.Position.Y + frame.Height / 2);
    }
}
