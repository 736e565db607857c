/*
 * Supplies an ITimestampedAsrService asynchronously, optionally for an overridden model id, and
 * can report LongFormProgress while doing so.
 */
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Abstractions.Transcription;

public interface ILongFormAsrProvider
{
    Task<ITimestampedAsrService> GetAsync(Guid? overrideModelId = null, IProgress<LongFormProgress>? progress = null, CancellationToken cancellationToken = default);
}
