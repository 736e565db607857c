using System.Collections.Generic;

namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// Input to diarization: the set of captured tracks, the total captured duration in milliseconds,
/// the strategy to use and an optional expected number of speakers.
/// </summary>
public sealed record DiarizationInput(
    IReadOnlyList<AudioTrack> Tracks,
    double TotalDurationMs,
    DiarizationStrategy Strategy,
    int? SpeakerCount = null);

/// <summary>
/// Output of diarization: the speaker turns, whether a machine-learning model was used, and an
/// optional note.
/// </summary>
public sealed record DiarizationResult(
    IReadOnlyList<SpeakerTurn> Turns,
    bool MlUsed,
    string? Note);
