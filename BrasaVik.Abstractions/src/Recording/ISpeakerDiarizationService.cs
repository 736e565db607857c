/*
 * Turns a diarization input into a result, with optional progress and cancellation.
 */
namespace BrasaVik.Abstractions.Recording;

public interface ISpeakerDiarizationService
{
    Task<DiarizationResult> DiarizeAsync(
        DiarizationInput input,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
