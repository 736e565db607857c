/*
 * Transcribes one long-form request, with optional progress reporting and cancellation.
 */
namespace BrasaVik.Abstractions.Recording;

public interface ILongFormTranscriptionService
{
    Task<LongFormResult> TranscribeAsync(LongFormRequest request, IProgress<LongFormProgress>? progress = null, CancellationToken cancellationToken = default);
}
