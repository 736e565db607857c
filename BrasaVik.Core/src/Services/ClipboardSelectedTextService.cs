using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Universal selected text retrieval using clipboard simulation.
/// Strategy: Clear clipboard → Ctrl+C → Read text → Restore original (if possible).
/// </summary>
public class ClipboardSelectedTextService : ISelectedTextService
{
    private readonly ITextInjectionService _textInjectionService;
    private readonly IClipboardService _clipboardService;
    private readonly ILogger<ClipboardSelectedTextService> _logger;

    public ClipboardSelectedTextService(
        ITextInjectionService textInjectionService,
        IClipboardService clipboardService,
        ILogger<ClipboardSelectedTextService> logger)
    {
        _textInjectionService = textInjectionService;
        _clipboardService = clipboardService;
        _logger = logger;
    }

    public async Task<string?> GetSelectedTextAsync(bool isTerminal = false)
    {
        try
        {
            // STEP 1: Backup current clipboard content
            var originalContent = await _clipboardService.BackupAsync();

            // STEP 2: Clear clipboard
            await _clipboardService.ClearAsync();

            // STEP 3: Simulate Copy
            await _textInjectionService.SimulateCopyAsync(isTerminal);

            // STEP 4: Brief delay to allow the OS to update the clipboard
            await Task.Delay(100);

            // STEP 5: Get selected text
            var selectedText = await _clipboardService.GetTextAsync();

            _logger.LogDebug("Clipboard retrieval got {Length} chars (isTerminal={IsTerminal})", selectedText?.Length ?? 0, isTerminal);

            // STEP 6: Restore original clipboard content (best effort)
            if (originalContent != null)
            {
                // Skipped when the exception path is taken, so a failure after clearing leaves the
                // clipboard empty.
                await _clipboardService.RestoreAsync(originalContent);
            }

            // Empty text becomes null so callers have one "no selection" value.
            return string.IsNullOrEmpty(selectedText) ? null : selectedText;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve selected text via clipboard");
            return null;
        }
    }
}
