using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.Diarization;

/// <summary>Maps the sherpa-onnx offline diarizer's (start, end, speaker) segments to timeline turns.
/// Empty segments are dropped, the rest are ordered by start time, and the sherpa speaker index is kept
/// as the SpeakerId.</summary>
public static class SherpaSegmentMapper
{
    public static IReadOnlyList<SpeakerTurn> ToSpeakerTurns(IReadOnlyList<(double StartSec, double EndSec, int Speaker)> segments)
        => segments
            .Where(s => s.EndSec > s.StartSec)
            .OrderBy(s => s.StartSec)
            .Select(s => new SpeakerTurn(s.Speaker, $"Speaker {s.Speaker + 1}", s.StartSec * 1000d, s.EndSec * 1000d, SpeakerOrigin.Clustered))
            .ToList();
}
