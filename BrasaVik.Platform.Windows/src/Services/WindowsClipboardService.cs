using System.Runtime.InteropServices;
using System.Text;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IClipboardService"/> over the Win32 clipboard (CF_UNICODETEXT).
/// Text set with <c>excludeFromHistory</c> carries the formats that keep it out of Win+V history
/// and clipboard monitors.
/// </summary>
public class WindowsClipboardService : IClipboardService
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const string UnicodeTextFormat = "CF_UNICODETEXT";

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string lpszFormat);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint hMem);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string? windowName, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint hWnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG msg);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    private const nint HWND_MESSAGE = -3;

    /// <summary>
    /// The clipboard's owner: opened with no owner window, EmptyClipboard leaves the clipboard ownerless and
    /// SetClipboardData fails. A message-only window on a thread of its own, whose loop answers what the
    /// clipboard sends its owner.
    /// </summary>
    private static readonly Lazy<nint> Owner = new(() =>
    {
        var created = new TaskCompletionSource<nint>();
        new Thread(() =>
        {
            created.SetResult(CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, HWND_MESSAGE, 0, 0, 0));
            while (GetMessage(out var msg, 0, 0, 0) > 0) DispatchMessage(ref msg);
        }) { IsBackground = true, Name = "Clipboard owner" }.Start();
        return created.Task.Result;
    });

    private readonly ILogger<WindowsClipboardService> _logger;

    public WindowsClipboardService(ILogger<WindowsClipboardService> logger)
    {
        _logger = logger;
    }

    public async Task<ClipboardBackup> BackupAsync()
    {
        var text = await GetTextAsync();
        // Only text is kept; an empty clipboard gives nothing to restore.
        return text is null ? null! : new ClipboardBackup { Data = Encoding.Unicode.GetBytes(text), Format = UnicodeTextFormat };
    }

    public Task RestoreAsync(ClipboardBackup backup) =>
        backup.Format == UnicodeTextFormat ? SetTextAsync(Encoding.Unicode.GetString(backup.Data)) : Task.CompletedTask;

    public Task SetTextAsync(string text, bool excludeFromHistory = false)
    {
        var set = WithClipboard(() =>
        {
            EmptyClipboard();
            if (!SetData(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"))) return false;
            if (excludeFromHistory)
            {
                SetData(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), new byte[4]);
                SetData(RegisterClipboardFormat("CanIncludeInClipboardHistory"), new byte[4]);
                SetData(RegisterClipboardFormat("CanUploadToCloudClipboard"), new byte[4]);
            }
            return true;
        });
        // A paste after a failed set would put the old clipboard contents into the target.
        if (!set) throw new InvalidOperationException("Clipboard: the text could not be set");
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        WithClipboard(EmptyClipboard);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync()
    {
        string? text = null;
        WithClipboard(() =>
        {
            var handle = GetClipboardData(CF_UNICODETEXT);
            var ptr = handle == 0 ? 0 : GlobalLock(handle);
            if (ptr == 0) return false;
            try { text = Marshal.PtrToStringUni(ptr, (int)GlobalSize(handle) / 2).TrimEnd('\0'); }
            finally { GlobalUnlock(handle); }
            return true;
        });
        return Task.FromResult(string.IsNullOrEmpty(text) ? null : text);
    }

    private static bool SetData(uint format, byte[] data)
    {
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
        var ptr = GlobalLock(handle);
        Marshal.Copy(data, 0, ptr, data.Length);
        GlobalUnlock(handle);
        // The clipboard owns the memory once SetClipboardData succeeds.
        return SetClipboardData(format, handle) != 0;
    }

    /// <summary>Another process may hold the clipboard for a moment, so opening is retried briefly.</summary>
    private bool WithClipboard(Func<bool> action)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(Owner.Value))
            {
                try { return action(); }
                finally { CloseClipboard(); }
            }
            Thread.Sleep(20);
        }
        _logger.LogWarning("Clipboard: could not open the clipboard (held by another process)");
        return false;
    }
}
