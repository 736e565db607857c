using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrasaVik.Core.Diarization;

/// <summary>
/// ONNX speaker encoder: 16 kHz mono audio -> 80-dim log-mel filterbank -> cepstral mean normalization -> embedding.
///
/// Input  x        : [1, T, 80] float — 80-dim log-mel filterbank.
/// Output embedding: first model output, L2-normalized here.
/// </summary>
public sealed class OnnxSpeakerEmbedder : IDisposable
{
    private const int NumMelBins = 80;

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly string _outputName;
    private bool _disposed;
    private readonly object _sync = new();

    public OnnxSpeakerEmbedder(string modelPath)
    {
        using var options = DiarizationOnnx.CreateSessionOptions();
        _session = new InferenceSession(modelPath, options);
        _inputName = _session.InputMetadata.Keys.First();
        _outputName = _session.OutputMetadata.Keys.First();
    }

    /// <summary>Embeds one speaker clip (16 kHz mono) into an L2-normalized vector:
    /// 80-dim log-mel fbank -> cepstral mean normalization -> encoder. Returns an empty array when the
    /// clip is too short to yield a single frame.</summary>
    public float[] Embed(ReadOnlySpan<float> samples16kMono)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Features come back flat and row-major, numFrames rows of 80 bins, which matches the [1,
        // T, 80] tensor shape built below.
        var features = KaldiFbank.ComputeLogMel(samples16kMono, out int numFrames);
        // A clip too short for one frame yields an empty array instead of a zero-length tensor, so
        // callers must handle the empty result.
        if (numFrames == 0)
            return Array.Empty<float>();

        ApplyCepstralMeanNormalization(features, numFrames);

        var inputTensor = new DenseTensor<float>(features, [1, numFrames, 80]);
        var inputs = new[] { NamedOnnxValue.CreateFromTensor(_inputName, inputTensor) };

        float[] embedding;
        // Run is serialized on _sync, which Dispose also takes, so a session cannot be disposed
        // while an embed is running.
        lock (_sync)
        {
            using var results = _session.Run(inputs, [_outputName]);
            embedding = results[0].AsEnumerable<float>().ToArray();
        }

        // Normalizing makes later comparisons depend only on direction; a near-zero vector is left
        // unchanged rather than divided by almost nothing.
        L2NormalizeInPlace(embedding);
        return embedding;
    }

    /// <summary>Subtracts the per-clip mean from every mel bin.</summary>
    private static void ApplyCepstralMeanNormalization(float[] features, int numFrames)
    {
        // The sums are kept in double so long clips do not lose precision; stackalloc is bounded
        // by the fixed 80 bins.
        Span<double> mean = stackalloc double[NumMelBins];
        for (int f = 0; f < numFrames; f++)
        {
            int offset = f * NumMelBins;
            for (int m = 0; m < NumMelBins; m++)
                mean[m] += features[offset + m];
        }
        for (int m = 0; m < NumMelBins; m++)
            mean[m] /= numFrames;
        for (int f = 0; f < numFrames; f++)
        {
            int offset = f * NumMelBins;
            for (int m = 0; m < NumMelBins; m++)
                features[offset + m] -= (float)mean[m];
        }
    }

    private static void L2NormalizeInPlace(float[] v)
    {
        double sumSq = 0;
        for (int i = 0; i < v.Length; i++)
            sumSq += v[i] * (double)v[i];

        double norm = Math.Sqrt(sumSq);
        // An all-zero output stays all zero instead of becoming NaN.
        if (norm < 1e-12)
            return;

        var inv = (float)(1.0 / norm);
        for (int i = 0; i < v.Length; i++)
            v[i] *= inv;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _session.Dispose();
        }
    }
}
