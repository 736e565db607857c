/*
 * Immutable record bundling transcript segments, their speakers, an optional language and a
 * SegmentsFromPayload flag.
 */
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.Transcription;

public sealed record DiarizedTranscription(
    IReadOnlyList<TranscriptSegment> Segments,
    IReadOnlyList<Speaker>              Speakers,
    string?                             Language,
    bool                                SegmentsFromPayload);
