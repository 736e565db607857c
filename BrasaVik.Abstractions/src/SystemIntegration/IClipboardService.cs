/*
 * Clipboard read, write and clear, plus backup and restore. Text writes may be kept out of
 * clipboard history.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface IClipboardService
{
    Task<ClipboardBackup> BackupAsync();
    Task RestoreAsync(ClipboardBackup backup);
    Task SetTextAsync(string text, bool excludeFromHistory = false);
    Task<string?> GetTextAsync();
    Task ClearAsync();
}
