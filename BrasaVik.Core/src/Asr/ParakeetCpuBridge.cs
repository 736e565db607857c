using System.Diagnostics;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Core.Onnx;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrasaVik.Core.Asr;

/// <summary>
/// CPU Parakeet TDT on ONNX Runtime: nemo128.onnx (waveform to 128-bin log-mel), the FastConformer
/// encoder, then greedy token-and-duration decoding with the decoder-joint graph and vocab.txt.
/// </summary>
public sealed class ParakeetCpuBridge : IAsrBridge
{
    /// <summary>
    /// StateSize must match the decoder's [2, 1, 640] state tensors. MaxTokensPerStep caps
    /// emissions on one frame, so zero-duration predictions cannot stall the loop.
    /// </summary>
    private const int StateSize = 640, MaxTokensPerStep = 10;
    private readonly ILogger<ParakeetCpuBridge> _logger;
    private readonly object _sync = new();
    private InferenceSession? _preprocessor, _encoder, _decoderJoint;
    private string[] _vocab = [];
    private int _blank;

    public ParakeetCpuBridge(ILogger<ParakeetCpuBridge> logger) => _logger = logger;

    public string EngineName => "parakeet";
    public bool IsLoaded => _decoderJoint is not null;

    public Task LoadModelAsync(string modelPath, CancellationToken ct = default)
    {
        // Candidates are tried in order, so the int8 file wins over full precision. If none
        // exists, the exception names the first candidate.
        string Find(params string[] names) => names.Select(n => Path.Combine(modelPath, n)).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"Parakeet model file {names[0]} not found in {modelPath}", Path.Combine(modelPath, names[0]));
        var vocabPath = Find("vocab.txt");
        var files = (Pre: Find("nemo128.onnx"), Enc: Find("encoder-model.int8.onnx", "encoder-model.onnx"),
            Dec: Find("decoder_joint-model.int8.onnx", "decoder_joint-model.onnx"));
        // vocab.txt lines are "token id"; the blank is the last id.
        var pairs = File.ReadLines(vocabPath).Select(l => l.Split(' ')).Where(p => p.Length == 2)
            .Select(p => (Token: p[0].Replace('\u2581', ' '), Id: int.Parse(p[1]))).ToList();
        // The array is sized by the highest id plus one; ids with no line stay null.
        var vocab = new string[pairs.Max(p => p.Id) + 1];
        foreach (var (token, id) in pairs) vocab[id] = token;
        using var options = OnnxThreadingOptions.CreateNonSpinning();
        lock (_sync)
        {
            // Old sessions are disposed before new ones are created. Holding _sync means an
            // in-flight Decode finishes first.
            Unload();
            _preprocessor = new InferenceSession(files.Pre, options);
            _encoder = new InferenceSession(files.Enc, options);
            _decoderJoint = new InferenceSession(files.Dec, options);
            _vocab = vocab;
            // The blank is the highest id, which is also the last slot of _vocab.
            _blank = vocab.Length - 1;
        }
        _logger.LogInformation("Parakeet CPU model loaded from {Path} ({Vocab} tokens)", modelPath, vocab.Length);
        return Task.CompletedTask;
    }

    public Task<AsrBridgeResult> InferAsync(ReadOnlyMemory<float> pcmSamples, string? language = null, CancellationToken ct = default)
    {
        if (!IsLoaded) throw new InvalidOperationException("Model is not loaded. Call LoadModelAsync before InferAsync.");
        return Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            string text;
            // The lock serializes decoding against reloads and Dispose. ToArray copies because
            // DenseTensor needs an array.
            lock (_sync) text = Decode(pcmSamples.ToArray(), ct);
            return new AsrBridgeResult(text, language, sw.Elapsed);
        }, ct);
    }

    private string Decode(float[] samples, CancellationToken ct)
    {
        using var features = _preprocessor!.Run([
            NamedOnnxValue.CreateFromTensor("waveforms", new DenseTensor<float>(samples, [1, samples.Length])),
            NamedOnnxValue.CreateFromTensor("waveforms_lens", new DenseTensor<long>(new[] { (long)samples.Length }, [1]))]);
        using var encoded = _encoder!.Run([
            NamedOnnxValue.CreateFromTensor("audio_signal", features.First(r => r.Name == "features").AsTensor<float>()),
            NamedOnnxValue.CreateFromTensor("length", features.First(r => r.Name == "features_lens").AsTensor<long>())]);
        // Encoder output is [1, D, T]; each decoder step looks at one frame.
        var enc = encoded.First(r => r.Name == "outputs").AsTensor<float>();
        // The frame count comes from encoded_lengths, not from the tensor's time dimension.
        int dim = enc.Dimensions[1], frames = (int)encoded.First(r => r.Name == "encoded_lengths").AsTensor<long>()[0];
        var state1 = new DenseTensor<float>([2, 1, StateSize]);
        var state2 = new DenseTensor<float>([2, 1, StateSize]);
        var tokens = new List<int>();
        // The first target fed to the decoder is the blank.
        int last = _blank, emitted = 0;
        for (int t = 0; t < frames;)
        {
            ct.ThrowIfCancellationRequested();
            var frame = new DenseTensor<float>([1, dim, 1]);
            for (int d = 0; d < dim; d++) frame[0, d, 0] = enc[0, d, t];
            using var output = _decoderJoint!.Run([
                NamedOnnxValue.CreateFromTensor("encoder_outputs", frame),
                NamedOnnxValue.CreateFromTensor("targets", new DenseTensor<int>(new[] { last }, [1, 1])),
                NamedOnnxValue.CreateFromTensor("target_length", new DenseTensor<int>(new[] { 1 }, [1])),
                NamedOnnxValue.CreateFromTensor("input_states_1", state1),
                NamedOnnxValue.CreateFromTensor("input_states_2", state2)]);
            // The joint's logits hold vocab+blank token scores followed by the duration scores.
            var logits = output.First(r => r.Name == "outputs").AsEnumerable<float>().ToArray();
            // The token is the argmax over [0, vocab length), and the duration is the argmax over
            // the rest, shifted to an offset. For example, with 5 duration scores, step is 0..4.
            int token = ArgMax(logits, 0, _vocab.Length), step = ArgMax(logits, _vocab.Length, logits.Length) - _vocab.Length;
            if (token != _blank)
            {
                // The states advance only on a non-blank token. They are cloned because output is
                // disposed at the end of the iteration.
                state1 = (DenseTensor<float>)output.First(r => r.Name == "output_states_1").AsTensor<float>().Clone();
                state2 = (DenseTensor<float>)output.First(r => r.Name == "output_states_2").AsTensor<float>().Clone();
                tokens.Add(token);
                last = token;
                emitted++;
            }
            // A positive duration jumps ahead that many frames. With zero duration the loop stays
            // on the frame unless a blank or the cap forces t++.
            if (step > 0) { t += step; emitted = 0; }
            else if (token == _blank || emitted == MaxTokensPerStep) { t++; emitted = 0; }
        }
        return string.Concat(tokens.Select(i => _vocab[i])).Trim();
    }

    /// <summary>
    /// from must be below to. On ties the earliest index wins.
    /// </summary>
    private static int ArgMax(float[] values, int from, int to)
    {
        int best = from;
        for (int i = from + 1; i < to; i++) if (values[i] > values[best]) best = i;
        return best;
    }

    private void Unload()
    {
        _preprocessor?.Dispose(); _encoder?.Dispose(); _decoderJoint?.Dispose();
        _preprocessor = _encoder = _decoderJoint = null;
    }

    public void Dispose()
    {
        lock (_sync) Unload();
    }
}
