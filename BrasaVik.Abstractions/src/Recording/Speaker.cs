namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// A participant in a diarized recording.
/// </summary>
public sealed record Speaker(int SpeakerId, string Label, SpeakerOrigin Origin);

/// <summary>
/// One contiguous span of speech attributed to a <see cref="Speaker"/> on the merged timeline.
/// <see cref="StartMs"/>/<see cref="EndMs"/> are in milliseconds.
/// </summary>
public sealed record SpeakerTurn(
    int SpeakerId,
    string Label,
    double StartMs,
    double EndMs,
    SpeakerOrigin Origin);
