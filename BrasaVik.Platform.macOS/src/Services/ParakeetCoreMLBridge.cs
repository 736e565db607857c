using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Asr;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IAsrBridge"/> using the Parakeet model via
/// CoreML. Native interop is handled by <c>libParakeetCoreML.dylib</c>; this bridge
/// just marshals PCM samples in and text out via P/Invoke.
/// </summary>
public sealed class ParakeetCoreMLBridge : IAsrBridge, IDisposable
{
    /// <summary>
    /// Zero means no model is loaded; IsLoaded and Dispose both depend on it.
    /// </summary>
    private nint _ctx = nint.Zero;
    private bool _disposed;

    // ─────────────────────────────────────────────────────────────────────────
    // P/Invoke declarations
    // ─────────────────────────────────────────────────────────────────────────

    private const string NativeLib = "libParakeetCoreML";

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ParakeetCoreML_LoadModel(string modelDir);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ParakeetCoreML_Infer(nint ctx, float[] samples, int sampleCount, out int textLength);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ParakeetCoreML_FreeContext(nint ctx);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ParakeetCoreML_FreeString(nint str);

    private readonly ILogger<ParakeetCoreMLBridge> _logger;

    public ParakeetCoreMLBridge(ILogger<ParakeetCoreMLBridge> logger)
    {
        _logger = logger;
    }

    public string EngineName => "parakeet";

    public bool IsLoaded => _ctx != nint.Zero;

    // LoadModelAsync is sync under the hood — the native Load call is blocking
    // and not awaitable. Wrapped in Task.CompletedTask for interface compliance.
    // Do NOT call LoadModelAsync twice concurrently — the context swap is not
    // synchronized.
    public Task LoadModelAsync(string modelPath, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _logger.LogInformation("Loading Parakeet CoreML model from: {ModelPath}", modelPath);
        // Blocks the calling thread until the native load finishes.
        var ctx = ParakeetCoreML_LoadModel(modelPath);

        if (ctx == nint.Zero)
            throw new InvalidOperationException(
                $"ParakeetCoreML_LoadModel returned null for model path: {modelPath}. " +
                "Ensure libParakeetCoreML.dylib is present and the model directory is valid.");

        // The old context is freed only after the new one loaded, so a failed load leaves the
        // previous model usable.
        if (_ctx != nint.Zero)
            ParakeetCoreML_FreeContext(_ctx);
        _ctx = ctx;
        _logger.LogInformation("Parakeet CoreML model loaded successfully");
        return Task.CompletedTask;
    }

    // InferAsync is sync under the hood — the native Infer call is blocking.
    // We copy the memory once for native interop.
    public Task<AsrBridgeResult> InferAsync(ReadOnlyMemory<float> pcmSamples, string? language = null, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsLoaded)
            throw new InvalidOperationException("Model is not loaded. Call LoadModelAsync before InferAsync.");

        // Checked once only; the native call below cannot be interrupted.
        ct.ThrowIfCancellationRequested();

        // Copy once for native interop — the marshaller pins the array
        // for the duration of the P/Invoke call.
        var arr = pcmSamples.ToArray();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Elapsed time covers only the native call, not the copy or the decode.
        var textPtr = ParakeetCoreML_Infer(_ctx, arr, arr.Length, out var textLength);
        sw.Stop();

        // A null result throws before any string free is attempted.
        if (textPtr == nint.Zero)
            throw new InvalidOperationException("ParakeetCoreML_Infer returned null — inference failed.");

        // PtrToStringUTF8 takes a byte count, so textLength must count UTF-8 bytes: "é" is two
        // bytes, one char.
        string text;
        try
        {
            // Trust textLength reported by the native library.
            text = Marshal.PtrToStringUTF8(textPtr, textLength) ?? string.Empty;
        }
        finally
        {
            // Native memory goes back through the library's own free, even if decoding throws.
            ParakeetCoreML_FreeString(textPtr);
        }

        _logger.LogDebug("Parakeet CoreML inference complete in {ElapsedMs}ms, {CharCount} chars",
            sw.ElapsedMilliseconds, text.Length);

        // The requested language is passed through unchanged; this bridge does not detect it.
        return Task.FromResult(new AsrBridgeResult(text, language, sw.Elapsed));
    }

    // IDisposable — release the context if still alive.
    public void Dispose()
    {
        // Idempotent; later load or infer calls throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;

        if (_ctx != nint.Zero)
        {
            ParakeetCoreML_FreeContext(_ctx);
            _ctx = nint.Zero;
            _logger.LogDebug("Parakeet CoreML context released");
        }
    }
}
