using System.Runtime.InteropServices;
using System.Text;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="ISelectedTextService"/>. A classic Win32 edit control is read
/// directly (EM_GETSEL + WM_GETTEXT), which leaves the clipboard alone; any other control gets a
/// copy keystroke with the clipboard backed up and restored around it.
/// </summary>
public class WindowsSelectedTextService : ISelectedTextService
{
    private const uint WM_GETTEXT = 0x000D, WM_GETTEXTLENGTH = 0x000E, EM_GETSEL = 0x00B0;

    [StructLayout(LayoutKind.Sequential)]
    private struct GUITHREADINFO
    {
        public int cbSize, flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        /// <summary>
        /// RECT is four 32-bit ints, laid out here as two longs to keep the struct size right for
        /// cbSize.
        /// </summary>
        public long rcCaret0, rcCaret1;
    }

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, out int wParam, out int lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, StringBuilder lParam);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    private readonly ITextInjectionService _textInjection;
    private readonly IClipboardService _clipboard;
    private readonly ILogger<WindowsSelectedTextService> _logger;

    public WindowsSelectedTextService(ITextInjectionService textInjection, IClipboardService clipboard, ILogger<WindowsSelectedTextService> logger)
    {
        _textInjection = textInjection;
        _clipboard = clipboard;
        _logger = logger;
    }

    public async Task<string?> GetSelectedTextAsync(bool isTerminal = false)
    {
        try
        {
            // Terminals always take the copy path. An edit control with an empty selection returns
            // null without touching the clipboard.
            if (!isTerminal && ReadEditSelection() is { } direct)
                return direct.Length == 0 ? null : direct;

            var backup = await _clipboard.BackupAsync();
            // Cleared first so earlier clipboard text is not mistaken for the selection.
            await _clipboard.ClearAsync();
            await _textInjection.SimulateCopyAsync(isTerminal);
            // Some apps fill the clipboard late; poll briefly instead of one fixed wait.
            string? text = null;
            // Up to 6 reads 50 ms apart, about 300 ms in all, stopping at the first non-empty
            // text.
            for (var i = 0; i < 6 && string.IsNullOrEmpty(text); i++)
            {
                await Task.Delay(50);
                text = await _clipboard.GetTextAsync();
            }
            // Restored after the read so the user's clipboard contents come back.
            if (backup is not null) await _clipboard.RestoreAsync(backup);
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve selected text");
            return null;
        }
    }

    /// <summary>The selection of the focused Edit/RichEdit control, or null when the focus is elsewhere.</summary>
    private static string? ReadEditSelection()
    {
        // cbSize must be set or GetGUIThreadInfo rejects the struct.
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        // Thread id 0 means the foreground thread, so this reads the focused control of another
        // process.
        if (!GetGUIThreadInfo(0, ref info) || info.hwndFocus == 0) return null;
        var className = new StringBuilder(64);
        GetClassName(info.hwndFocus, className, className.Capacity);
        if (!className.ToString().StartsWith("Edit", StringComparison.OrdinalIgnoreCase)
            && !className.ToString().StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)) return null;

        // EM_GETSEL writes character offsets into both out parameters, and end is exclusive.
        SendMessage(info.hwndFocus, EM_GETSEL, out int start, out int end);
        var length = (int)SendMessage(info.hwndFocus, WM_GETTEXTLENGTH, 0, 0);
        // One extra character for the terminator WM_GETTEXT writes.
        var text = new StringBuilder(length + 1);
        SendMessage(info.hwndFocus, WM_GETTEXT, length + 1, text);
        var all = text.ToString();
        // Offsets are checked against the text actually read, which can change between messages.
        // Out-of-range offsets give null, which falls back to the copy path.
        return start >= 0 && end <= all.Length && start <= end ? all[start..end] : null;
    }
}
