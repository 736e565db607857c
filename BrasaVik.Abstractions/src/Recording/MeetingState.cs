/*
 * Lifecycle states of a meeting recording, including paused and stopping.
 */
namespace BrasaVik.Abstractions.Recording;

public enum MeetingState
{
    Idle,
    Recording,
    Processing,
    Completed,
    Failed,
    Canceled,
    Stopping,
    Paused
}
