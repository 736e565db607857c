/*
 * Distinguishes live meeting recordings from imported files.
 */
namespace BrasaVik.Abstractions.Recording;

public enum RecordingType
{
    Meeting,
    FileImport
}
