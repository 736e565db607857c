namespace BrasaVik.Abstractions.Recording;

/// <summary>
/// Resolves the correct ILongFormTranscriptionService implementation
/// for the requested transcription mode. Injected instead of the concrete service
/// so that FileImportTranscriptionService can be tested and the
/// mode switch is encapsulated in a single factory.
/// </summary>
public interface ILongFormTranscriptionServiceFactory
{
    /// <summary>
    /// Defaults to Local mode when no mode is passed.
    /// </summary>
    Task<ILongFormTranscriptionService> GetServiceAsync(TranscriptionMode mode = TranscriptionMode.Local);
}
