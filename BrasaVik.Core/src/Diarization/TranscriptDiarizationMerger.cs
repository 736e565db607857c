using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Transcription;

namespace BrasaVik.Core.Diarization;

/// <summary>Timestamp-intersection merge: each ASR segment takes the speaker turn with the largest overlap
/// (the first such turn on ties); the segment is flagged as overlap-uncertain when two or more turns each
/// cover at least a quarter of it. With no overlapping turn, a segment falls back to SpeakerId 0,
/// Label "Speaker". Results are sorted by start time.</summary>
public static class TranscriptDiarizationMerger
{
    /// <summary>Overlap fraction of a segment at or above which a turn counts toward the overlap-uncertain flag.</summary>
    private const double OverlapFlagFraction = 0.25;

    public static IReadOnlyList<TranscriptSegment> Merge(
        IReadOnlyList<TimedTranscriptSegment> asrSegments,
        IReadOnlyList<SpeakerTurn> speakerTurns)
    {
        var merged = new List<TranscriptSegment>(asrSegments.Count);
        foreach (var segment in asrSegments)
        {
            // The floor of 1 ms keeps the fraction finite for zero-length or inverted segments;
            // those get no positive overlap and fall back to the default speaker.
            double segmentDuration = Math.Max(1, segment.EndMs - segment.StartMs);

            SpeakerTurn? maxOverlap = null;
            double maxOverlapMs = 0;
            int competingSpeakersAboveFraction = 0;

            foreach (var turn in speakerTurns)
            {
                double overlapMs = Overlap(segment.StartMs, segment.EndMs, turn.StartMs, turn.EndMs);
                if (overlapMs <= 0) continue;

                // This counts turns, not distinct speakers, so two turns of the same speaker that
                // each cover a quarter still set the uncertain flag.
                if (overlapMs / segmentDuration >= OverlapFlagFraction)
                    competingSpeakersAboveFraction++;

                if (overlapMs > maxOverlapMs)
                {
                    maxOverlapMs = overlapMs;
                    maxOverlap = turn;
                }
            }

            int speakerId = maxOverlap?.SpeakerId ?? 0;
            string label = maxOverlap?.Label ?? "Speaker";
            float? confidence = segment.Probability;
            bool uncertain = competingSpeakersAboveFraction >= 2;

            merged.Add(new TranscriptSegment(speakerId, label, segment.StartMs, segment.EndMs, segment.Text, confidence, uncertain));
        }

        // List.Sort is unstable, so segments with equal StartMs may not keep their input order.
        merged.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return merged;
    }

    private static double Overlap(double aStart, double aEnd, double bStart, double bEnd)
        => Math.Max(0, Math.Min(aEnd, bEnd) - Math.Max(aStart, bStart));
}
