using BrasaVik.Abstractions.Asr;
using BrasaVik.Core.Pipeline;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Parakeet ASR: converts PCM16 to floats and hands them to the platform's IAsrBridge
/// (CoreML on macOS, ParakeetCpuBridge elsewhere).
/// </summary>
public class ParakeetEngine : IAsrService
{
    private readonly IAsrBridge _bridge;
    private readonly ILogger<ParakeetEngine> _logger;

    public ParakeetEngine(IAsrBridge bridge, ILogger<ParakeetEngine> logger)
    {
        _bridge = bridge;
        _logger = logger;
    }

    public bool IsInitialized { get; private set; }

    public async Task InitializeAsync(string modelPath, CancellationToken cancellationToken = default)
    {
        await _bridge.LoadModelAsync(modelPath, cancellationToken);
        IsInitialized = true;
        _logger.LogInformation("Parakeet model loaded via {Engine} bridge from {Path}", _bridge.EngineName, modelPath);
    }

    public async Task<TranscriptionResult> TranscribeAsync(ReadOnlyMemory<byte> pcmAudio, string? prompt = null, string? language = null, IReadOnlyList<string>? keywords = null, IReadOnlyList<string>? languages = null, CancellationToken cancellationToken = default)
    {
        // Parakeet takes no prompt or keywords; they are ignored.
        if (!IsInitialized)
            throw new InvalidOperationException("ASR service not initialized. Call InitializeAsync first.");
        var result = await _bridge.InferAsync(PcmConverter.BytesToFloats(pcmAudio.Span), language, cancellationToken);
        return new TranscriptionResult(result.Text.Trim(), result.Language ?? language, result.Elapsed);
    }

    /// <summary>
    /// Marks the model unloaded; the bridge frees it when the next model loads or on Dispose.
    /// </summary>
    public void DisposeModel() => IsInitialized = false;

    public void Dispose()
    {
        IsInitialized = false;
        _bridge.Dispose();
    }
}
