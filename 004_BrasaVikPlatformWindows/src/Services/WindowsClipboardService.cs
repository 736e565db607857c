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
        WithClipboard(() =>
        {
            EmptyClipboard();
            SetData(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));
            if (excludeFromHistory)
            {
                SetData(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), new byte[4]);
                SetData(RegisterClipboardFormat("CanIncludeInClipboardHistory"), new byte[4]);
                SetData(RegisterClipboardFormat("CanUploadToCloudClipboard"), new byte[4]);
            }
            return true;
        });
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

    private static void SetData(uint format, byte[] data)
    {
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
        var ptr = GlobalLock(handle);
        Marshal.Copy(data, 0, ptr, data.Length);
        GlobalUnlock(handle);
        // The clipboard owns the memory once SetClipboardData succeeds.
        SetClipboardData(format, handle);
    }

    /// <summary>Another process may hold the clipboard for a moment, so opening is retried briefly.</summary>
    private void WithClipboard(Func<bool> action)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(0))
            {
                try { action(); }
                finally { CloseClipboard(); }
                return;
            }
            Thread.Sleep(20);
        }
        _logger.LogWarning("Clipboard: could not open the clipboard (held by another process)");
    }
}
