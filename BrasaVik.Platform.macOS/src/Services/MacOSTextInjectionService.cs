using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="ITextInjectionService"/> over Quartz events: the text goes
/// through the clipboard and Cmd+V (the clipboard is restored afterwards), or is typed as Unicode
/// key events when the clipboard must stay untouched. macOS drops posted events unless the app
/// holds the Accessibility permission, so injection reports failure without it.
/// </summary>
public class MacOSTextInjectionService : ITextInjectionService
{
    /// <summary>
    /// The target app reads the clipboard some time after the Cmd+V event; restoring sooner would
    /// paste the old contents.
    /// </summary>
    private const int PasteSettleMs = 250;

    private readonly IClipboardService _clipboard;
    private readonly ILogger<MacOSTextInjectionService> _logger;

    public MacOSTextInjectionService(IClipboardService clipboard, ILogger<MacOSTextInjectionService> logger)
    {
        _clipboard = clipboard;
        _logger = logger;
    }

    public async Task<bool> InjectTextAsync(string text, bool isRemoteDesktop = false, string? targetProcessName = null, bool avoidClipboard = false, TextInjectionMode? resolvedMode = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text)) return true;
        cancellationToken.ThrowIfCancellationRequested();
        if (!HIServices.AXIsProcessTrusted())
        {
            _logger.LogWarning("TextInjection: Accessibility permission not granted — text not injected");
            return false;
        }

        try
        {
            if (avoidClipboard || resolvedMode == TextInjectionMode.SendKeys)
            {
                CoreGraphics.PostUnicodeString(text);
                return true;
            }

            // Terminals on macOS paste with Cmd+V too, so targetProcessName needs no special case.
            var backup = await _clipboard.BackupAsync();
            await _clipboard.SetTextAsync(text, excludeFromHistory: true);
            CoreGraphics.PostKeyStroke(CoreGraphics.kVK_ANSI_V, CoreGraphics.kCGEventFlagMaskCommand);
            await Task.Delay(PasteSettleMs);
            if (backup is not null) await _clipboard.RestoreAsync(backup);
            else await _clipboard.ClearAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TextInjection: failed to inject {Length} chars", text.Length);
            return false;
        }
    }

    /// <summary>Cmd+C; macOS terminals copy with Cmd+C as well, so <paramref name="isTerminal"/> changes nothing.</summary>
    public Task SimulateCopyAsync(bool isTerminal = false)
    {
        CoreGraphics.PostKeyStroke(CoreGraphics.kVK_ANSI_C, CoreGraphics.kCGEventFlagMaskCommand);
        return Task.CompletedTask;
    }
}
