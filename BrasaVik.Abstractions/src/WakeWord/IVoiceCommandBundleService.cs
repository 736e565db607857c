/*
 * Exports voice commands to a file path. ReadPreviewAsync yields a BundlePreview, and ImportAsync
 * takes a selection and a BundleConflictMode and returns a summary.
 */
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.WakeWord;

public interface IVoiceCommandBundleService
{
    Task ExportAsync(string filePath);
    Task<BundlePreview> ReadPreviewAsync(string filePath);
    Task<BundleImportSummary> ImportAsync(string filePath, BundleImportSelection selection, BundleConflictMode conflictMode);
}
