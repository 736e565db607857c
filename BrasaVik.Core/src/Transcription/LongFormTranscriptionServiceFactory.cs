/*
 * Hands back the long-form transcription service for a requested mode: the local service it was
 * given, or the optional cloud service, wrapped in an already completed task.
 */
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.Transcription;

public sealed class LongFormTranscriptionServiceFactory : ILongFormTranscriptionServiceFactory
{
    private readonly ILongFormTranscriptionService _local;
    private readonly ILongFormTranscriptionService? _cloud;

    public LongFormTranscriptionServiceFactory(
        ILongFormTranscriptionService local,
        CloudLongFormTranscriptionService? cloud = null)
    {
        _local = local;
        _cloud = cloud;
    }

    /// <summary>
    /// Local is the default mode. Any mode other than Local or Platform throws
    /// ArgumentOutOfRangeException, and these errors are thrown by the call itself rather than
    /// stored in a faulted task.
    /// </summary>
    public Task<ILongFormTranscriptionService> GetServiceAsync(
        TranscriptionMode mode = TranscriptionMode.Local)
    {
        // The cloud service is optional; asking for it without one registered throws here, not
        // when the factory is built.
        return Task.FromResult(mode switch
        {
            TranscriptionMode.Local => _local,
            TranscriptionMode.Platform => _cloud ?? throw new NotSupportedException(
                "Cloud (Platform) transcription is not configured. Add an OpenAI key in Settings."),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        });
    }
}
