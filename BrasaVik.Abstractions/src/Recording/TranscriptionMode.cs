/*
 * Selects Local or Platform transcription for long-form work.
 */
namespace BrasaVik.Abstractions.Recording;

public enum TranscriptionMode
{
    Local,
    Platform
}
