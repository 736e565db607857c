/*
 * Conflict choice passed to IVoiceCommandBundleService.ImportAsync; the default value is Skip.
 */
namespace BrasaVik.Abstractions.WakeWord;

public enum BundleConflictMode
{
    Skip,
    Duplicate
}
