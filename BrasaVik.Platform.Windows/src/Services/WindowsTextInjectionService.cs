using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="ITextInjectionService"/>: the text goes through the clipboard
/// and Ctrl+V (Ctrl+Shift+V in terminals; the clipboard is restored afterwards), or is typed as
/// Unicode key events when the clipboard must stay untouched. Remote-desktop sessions always paste,
/// because typed Unicode events do not reach the remote side reliably.
/// </summary>
public class WindowsTextInjectionService : ITextInjectionService
{
    private const ushort VK_C = 0x43, VK_V = 0x56;
    /// <summary>The target reads the clipboard after the keystroke; restoring sooner pastes the old contents.</summary>
    private const int PasteSettleMs = 150;

    private static readonly HashSet<string> Terminals = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "wt", "cmd", "powershell", "pwsh", "conhost", "mintty", "alacritty", "wezterm-gui", "ubuntu", "wsl",
    };

    private readonly IClipboardService _clipboard;
    private readonly ILogger<WindowsTextInjectionService> _logger;

    public WindowsTextInjectionService(IClipboardService clipboard, ILogger<WindowsTextInjectionService> logger)
    {
        _clipboard = clipboard;
        _logger = logger;
    }

    /// <summary>Whether an executable name ("cmd.exe" or "cmd") is a terminal that pastes with Ctrl+Shift+V.</summary>
    public static bool IsTerminal(string? processName) =>
        processName is not null && Terminals.Contains(Path.GetFileNameWithoutExtension(processName));

    public async Task<bool> InjectTextAsync(string text, bool isRemoteDesktop = false, string? targetProcessName = null, bool avoidClipboard = false, TextInjectionMode? resolvedMode = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text)) return true;
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if (!isRemoteDesktop && (avoidClipboard || resolvedMode == TextInjectionMode.SendKeys))
                return Report(Win32Input.SendText(text));

            var backup = await _clipboard.BackupAsync();
            await _clipboard.SetTextAsync(text, excludeFromHistory: true);
            var sent = Win32Input.SendChord(PasteModifiers(IsTerminal(targetProcessName)), VK_V);
            await Task.Delay(PasteSettleMs);
            if (backup is not null) await _clipboard.RestoreAsync(backup);
            else await _clipboard.ClearAsync();
            return Report(sent);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TextInjection: failed to inject {Length} chars", text.Length);
            return false;
        }
    }

    public Task SimulateCopyAsync(bool isTerminal = false)
    {
        Win32Input.SendChord(PasteModifiers(isTerminal), VK_C);
        return Task.CompletedTask;
    }

    private static ushort[] PasteModifiers(bool terminal) =>
        terminal ? [Win32Input.VK_CONTROL, Win32Input.VK_SHIFT] : [Win32Input.VK_CONTROL];

    private bool Report(bool sent)
    {
        // SendInput is refused when the target runs at a higher integrity level (UIPI).
        if (!sent) _logger.LogWarning("TextInjection: SendInput was blocked (elevated target?)");
        return sent;
    }
}
