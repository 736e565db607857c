using System.Diagnostics;
using System.Text;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IClipboardService"/> using pbcopy/pbpaste.
/// Both processes use UTF-8 encoding (no BOM) and run with <c>LANG=en_US.UTF-8</c>
/// so non-ASCII text round-trips regardless of the caller's environment.
/// </summary>
public class MacOSClipboardService : IClipboardService
{
    private readonly ILogger<MacOSClipboardService> _logger;

    public MacOSClipboardService(ILogger<MacOSClipboardService> logger)
    {
        _logger = logger;
    }

    public async Task<ClipboardBackup?> BackupAsync()
    {
        var text = await GetTextAsync();
        // An empty clipboard also gives null here, so there is nothing to back up or restore.
        if (text == null) return null;

        return new ClipboardBackup
        {
            Data = Encoding.UTF8.GetBytes(text),
            Format = "text/plain"
        };
    }

    public async Task RestoreAsync(ClipboardBackup backup)
    {
        // Mirrors BackupAsync, which stores the text as UTF-8 bytes.
        var text = Encoding.UTF8.GetString(backup.Data);
        await SetTextAsync(text);
    }

    /// <summary>
    /// Writes to the clipboard by piping the text into pbcopy's redirected standard input.
    /// </summary>
    public Task SetTextAsync(string text, bool excludeFromHistory = false)
    {
        // UTF-8 without BOM, so no U+FEFF is prepended to the copied text.
        var utf8NoBom = new UTF8Encoding(false);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "pbcopy",
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardInputEncoding = utf8NoBom
            }
        };

        process.StartInfo.Environment["LANG"] = "en_US.UTF-8";

        process.Start();
        process.StandardInput.Write(text);
        // Closing stdin sends end-of-file, which pbcopy needs before it can finish, so this must
        // come before the wait.
        process.StandardInput.Close();
        process.WaitForExit(2000);

        // The work above runs synchronously, so the returned task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clearing writes an empty string through pbcopy.
    /// </summary>
    public Task ClearAsync() => SetTextAsync(string.Empty);

    public Task<string?> GetTextAsync()
    {
        // UTF-8 without BOM, matching what pbcopy writes.
        var utf8NoBom = new UTF8Encoding(false);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "pbpaste",
                RedirectStandardOutput = true,
                StandardOutputEncoding = utf8NoBom,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        process.StartInfo.Environment["LANG"] = "en_US.UTF-8";

        process.Start();
        // Reading to the end before waiting avoids a stall on a full output pipe.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit(2000);

        // Empty and missing text both return null.
        return Task.FromResult<string?>(string.IsNullOrEmpty(text) ? null : text);
    }
}
