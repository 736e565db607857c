/*
 * Stored status of a recording session, from recording through to its end.
 */
namespace BrasaVik.Abstractions.Recording;

public enum RecordingStatus
{
    Recording,
    Processing,
    Completed,
    Failed,
    Canceled,
    Stopped
}
