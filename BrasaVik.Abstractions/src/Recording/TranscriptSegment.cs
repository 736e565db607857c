namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// Represents a segment of a transcript with speaker attribution.
/// </summary>
/// <param name="SpeakerId">The identifier of the speaker for this segment.</param>
/// <param name="SpeakerLabel">The display name or label of the speaker.</param>
/// <param name="StartMs">The start time of the segment in milliseconds.</param>
/// <param name="EndMs">The end time of the segment in milliseconds.</param>
/// <param name="Text">The transcribed text content.</param>
/// <param name="Confidence">The optional confidence score of the transcription.</param>
/// <param name="IsOverlap">Indicates whether this segment is marked as overlapping speech.</param>
public sealed record TranscriptSegment(
    int SpeakerId,
    string SpeakerLabel,
    double StartMs,
    double EndMs,
    string Text,
    float? Confidence = null,
    bool IsOverlap = false);
