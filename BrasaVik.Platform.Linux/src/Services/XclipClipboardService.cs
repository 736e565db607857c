using System.Text;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// The CLIPBOARD selection through xclip. X keeps no clipboard history, so excludeFromHistory needs nothing here.
/// </summary>
public class XclipClipboardService : IClipboardService
{
    private const string Text = "UTF8_STRING";

    public Task SetTextAsync(string text, bool excludeFromHistory = false) => Write(Encoding.UTF8.GetBytes(text), Text);

    public async Task<string?> GetTextAsync()
    {
        var r = await Cli.RunAsync("xclip", "-selection", "clipboard", "-o", "-t", Text);
        return r.ExitCode == 0 ? r.Text : null;
    }

    /// <summary>Keeps the richest target the owner offers among a few common ones (an image, HTML, text).</summary>
    public async Task<ClipboardBackup> BackupAsync()
    {
        var targets = (await Cli.RunAsync("xclip", "-selection", "clipboard", "-o", "-t", "TARGETS")).Text
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var format = new[] { "image/png", "text/html", Text, "STRING" }.FirstOrDefault(targets.Contains);
        if (format is null) return new ClipboardBackup { Data = [], Format = "" };
        var r = await Cli.RunAsync("xclip", "-selection", "clipboard", "-o", "-t", format);
        return new ClipboardBackup { Data = r.ExitCode == 0 ? r.Output : [], Format = format };
    }

    public Task RestoreAsync(ClipboardBackup backup) =>
        backup.Format == "" ? ClearAsync() : Write(backup.Data, backup.Format);

    public Task ClearAsync() => Write([], Text);

    /// <summary>
    /// xclip takes the selection and forks a server before its ownership request is flushed, so this waits until the
    /// owner has changed; a read right after a write then gets the new text.
    /// </summary>
    private static async Task Write(byte[] data, string target)
    {
        var before = Owner();
        await Cli.RunAsync("xclip", ["-selection", "clipboard", "-i", "-t", target], data, readOutput: false);
        for (var i = 0; i < 500 && Owner() == before; i++) await Task.Delay(10);
    }

    private static nint Owner() => X11.WithDisplay(d => X11.XGetSelectionOwner(d, X11.XInternAtom(d, "CLIPBOARD", 0)), 0);
}
