/*
 * Controls a meeting recording. The caller starts it with options, then stops or cancels it. State
 * and CurrentSessionId expose progress, and events carry state changes, mic and system levels, and
 * partial text.
 */
namespace BrasaVik.Abstractions.Recording;

public interface IRecordingSessionManager : IDisposable
{
    MeetingState State { get; }
    Guid? CurrentSessionId { get; }
    bool SystemAudioAvailable { get; }

    Task StartMeetingAsync(MeetingStartOptions options, CancellationToken cancellationToken = default);
    Task StopMeetingAsync();
    Task CancelMeetingAsync();

    event EventHandler<MeetingStateChangedEventArgs>? StateChanged;
    event EventHandler<float>? MicLevel;
    event EventHandler<float>? SystemLevel;
    event EventHandler<string>? PartialTextUpdated;
}
