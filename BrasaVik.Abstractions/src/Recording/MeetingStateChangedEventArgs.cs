namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// Event args raised when a meeting's state changes.
/// </summary>
public sealed class MeetingStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Required, so every raised event states the new meeting state.
    /// </summary>
    public required MeetingState State { get; init; }
    /// <summary>
    /// Nullable; a change may carry no session.
    /// </summary>
    public Guid? SessionId { get; init; }
    /// <summary>Failure cause, if any.</summary>
    public string? Error { get; init; }
}
