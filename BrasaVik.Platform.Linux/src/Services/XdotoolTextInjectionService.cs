using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Puts text into the focused X window with xdotool (XTEST): pasted through the clipboard (Ctrl+V, Ctrl+Shift+V in
/// terminals) and the clipboard restored afterwards, or typed key by key for SendKeys and when the clipboard must be left alone.
/// </summary>
public class XdotoolTextInjectionService : ITextInjectionService
{
    private static readonly HashSet<string> Terminals = new(StringComparer.OrdinalIgnoreCase)
    {
        "xterm", "uxterm", "gnome-terminal", "gnome-terminal-server", "konsole", "xfce4-terminal", "terminator", "tilix",
        "alacritty", "kitty", "urxvt", "rxvt", "lxterminal", "mate-terminal", "qterminal", "st", "wezterm", "wezterm-gui", "foot",
    };

    private readonly IClipboardService _clipboard;
    private readonly ILogger<XdotoolTextInjectionService> _logger;

    public XdotoolTextInjectionService(IClipboardService clipboard, ILogger<XdotoolTextInjectionService> logger)
    {
        _clipboard = clipboard;
        _logger = logger;
    }

    public async Task<bool> InjectTextAsync(string text, bool isRemoteDesktop = false, string? targetProcessName = null,
        bool avoidClipboard = false, TextInjectionMode? resolvedMode = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text)) return true;
        // Nothing has the focus (the desktop): no target, and the caller offers the text to copy instead.
        if (!X11.WithDisplay(X11.HasFocusTarget, false)) return false;
        try
        {
            if (avoidClipboard || resolvedMode == TextInjectionMode.SendKeys)
                return (await Cli.RunAsync("xdotool", ["type", "--clearmodifiers", "--delay", "1", "--", text], ct: cancellationToken)).ExitCode == 0;

            var backup = await _clipboard.BackupAsync();
            await _clipboard.SetTextAsync(text, excludeFromHistory: true);
            var r = await Cli.RunAsync("xdotool", ["key", "--clearmodifiers", IsTerminal(targetProcessName) ? "ctrl+shift+v" : "ctrl+v"], ct: cancellationToken);
            // The target reads the selection after the keystroke arrives; give it time before taking the clipboard back.
            await Task.Delay(200, CancellationToken.None);
            await _clipboard.RestoreAsync(backup);
            return r.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Text injection failed");
            return false;
        }
    }

    public Task SimulateCopyAsync(bool isTerminal = false) =>
        Cli.RunAsync("xdotool", "key", "--clearmodifiers", isTerminal ? "ctrl+shift+c" : "ctrl+c");

    internal static bool IsTerminal(string? processName) =>
        processName is not null && Terminals.Contains(Path.GetFileNameWithoutExtension(processName));
}
