/*
 * Turns a PCM byte buffer and its total duration into speaker turns. The speaker count is
 * optional.
 */
namespace BrasaVik.Abstractions.Recording;

public interface IMlSpeakerDiarizer
{
    Task<IReadOnlyList<SpeakerTurn>> DiarizeAsync(
        byte[] pcm16kMono,
        double totalDurationMs,
        int? speakerCount = null,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
