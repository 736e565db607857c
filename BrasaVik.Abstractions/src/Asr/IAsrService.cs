namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// A speech recognition engine: load a model once, then transcribe 16 kHz mono PCM-16 audio.
/// </summary>
public interface IAsrService : IDisposable
{
    bool IsInitialized { get; }
    Task InitializeAsync(string modelPath, CancellationToken cancellationToken = default);
    Task<TranscriptionResult> TranscribeAsync(ReadOnlyMemory<byte> pcmAudio, string? prompt = null, string? language = null, IReadOnlyList<string>? keywords = null, IReadOnlyList<string>? languages = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// A cloud ASR endpoint; TransactionId is sent with each request when set.
/// </summary>
public interface ICloudAsrService : IAsrService
{
    string? TransactionId { get; set; }
}
