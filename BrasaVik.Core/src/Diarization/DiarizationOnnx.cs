/*
 * Gives diarization ONNX sessions the shared non-spinning threading options.
 */
using BrasaVik.Core.Onnx;
using Microsoft.ML.OnnxRuntime;

namespace BrasaVik.Core.Diarization;

internal static class DiarizationOnnx
{
    public static SessionOptions CreateSessionOptions() =>
        OnnxThreadingOptions.CreateNonSpinning();
}
