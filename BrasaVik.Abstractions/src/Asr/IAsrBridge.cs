namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// A native or CPU inference back end that turns 16 kHz float samples into text.
/// </summary>
public interface IAsrBridge : IDisposable
{
    string EngineName { get; }
    bool IsLoaded { get; }
    Task LoadModelAsync(string modelPath, CancellationToken ct = default);
    Task<AsrBridgeResult> InferAsync(ReadOnlyMemory<float> pcmSamples, string? language = null, CancellationToken ct = default);
}

public record AsrBridgeResult(string Text, string? Language, TimeSpan Elapsed);
