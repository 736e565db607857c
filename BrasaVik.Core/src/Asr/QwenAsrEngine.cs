using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Core.Onnx;
using BrasaVik.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Qwen3-ASR on ONNX Runtime (bundle layout of QwenAsrModelCatalog): 128-bin log-mel features,
/// conv_frontend and encoder give audio embeddings, then the decoder is run greedily over a chat
/// prompt whose audio_pad slots it fills from those embeddings (decoder inputs in graph order:
/// token ids, audio embeddings; first output: logits). Tokens are decoded with the byte-level
/// vocab in tokenizer/.
/// </summary>
public sealed class QwenAsrEngine : IAsrService
{
    /// <summary>
    /// At 16 kHz, 400 samples is a 25 ms window and 160 samples a 10 ms hop. MaxNewTokens bounds
    /// the greedy loop.
    /// </summary>
    private const int MaxNewTokens = 448, NFft = 400, Hop = 160, Mels = 128;
    private readonly ILogger<QwenAsrEngine> _logger;
    /// <summary>
    /// A semaphore rather than lock, because TranscribeAsync awaits while holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private InferenceSession? _frontend, _encoder, _decoder;
    private Dictionary<string, int> _ids = new();
    private string[] _tokens = [];
    private string? _modelPath;

    public QwenAsrEngine(ILogger<QwenAsrEngine> logger) => _logger = logger;

    public bool IsInitialized => _decoder is not null;

    public async Task InitializeAsync(string modelPath, CancellationToken cancellationToken = default)
    {
        // The factory calls this on every resolution; the same path keeps the loaded model.
        if (IsInitialized && _modelPath == modelPath) return;
        // Among matching files the shortest path wins. A missing directory also throws
        // FileNotFoundException.
        string Find(string pattern) => Directory.Exists(modelPath) && Directory.GetFiles(modelPath, pattern).OrderBy(f => f.Length).FirstOrDefault() is { } f
            ? f : throw new FileNotFoundException($"Qwen3-ASR model file {pattern} not found in {modelPath}", modelPath);
        var files = (Front: Find("conv_frontend*.onnx"), Enc: Find("encoder*.onnx"), Dec: Find("decoder*.onnx"));
        var vocab = JsonSerializer.Deserialize<Dictionary<string, int>>(await File.ReadAllTextAsync(Path.Combine(modelPath, "tokenizer", "vocab.json"), cancellationToken))!;
        using (var config = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(modelPath, "tokenizer", "tokenizer_config.json"), cancellationToken)))
            if (config.RootElement.TryGetProperty("added_tokens_decoder", out var added))
                foreach (var p in added.EnumerateObject()) vocab[p.Value.GetProperty("content").GetString()!] = int.Parse(p.Name);
        // Ids with no entry stay null; Decode maps them to an empty string.
        var tokens = new string[vocab.Values.Max() + 1];
        foreach (var (token, id) in vocab) tokens[id] = token;
        using var options = OnnxThreadingOptions.CreateNonSpinning();
        // Files are read before the lock is taken, so only the session swap blocks transcription.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // DisposeSessions clears _modelPath too. If a session constructor throws,
            // IsInitialized is false and the next call retries the load.
            DisposeSessions();
            _frontend = new InferenceSession(files.Front, options);
            _encoder = new InferenceSession(files.Enc, options);
            _decoder = new InferenceSession(files.Dec, options);
            (_ids, _tokens, _modelPath) = (vocab, tokens, modelPath);
        }
        finally { _lock.Release(); }
        _logger.LogInformation("Qwen3-ASR model loaded from {Path}", modelPath);
    }

    public async Task<TranscriptionResult> TranscribeAsync(ReadOnlyMemory<byte> pcmAudio, string? prompt = null, string? language = null, IReadOnlyList<string>? keywords = null, IReadOnlyList<string>? languages = null, CancellationToken cancellationToken = default)
    {
        if (!IsInitialized) throw new InvalidOperationException("ASR service not initialized. Call InitializeAsync first.");
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var sw = Stopwatch.StartNew();
            var samples = PcmConverter.BytesToFloats(pcmAudio.Span);
            var text = await Task.Run(() => Decode(samples, cancellationToken), cancellationToken);
            // The model answers "language X<asr_text>transcript".
            var marker = text.IndexOf("<asr_text>", StringComparison.Ordinal);
            // "language " is 9 characters. For example, "language English<asr_text>hi" gives
            // detected "English".
            var detected = text.StartsWith("language ") && marker > 0 ? text[9..marker].Trim() : null;
            // marker + 10 skips "<asr_text>". Without the marker, the whole text is returned and
            // the caller's language is kept.
            return new TranscriptionResult((marker >= 0 ? text[(marker + 10)..] : text).Trim(), detected ?? language, sw.Elapsed);
        }
        finally { _lock.Release(); }
    }

    private string Decode(float[] samples, CancellationToken ct)
    {
        var mel = LogMel(samples, out int frames);
        // Inputs are bound by position, using the first input name of each graph.
        using var front = _frontend!.Run([NamedOnnxValue.CreateFromTensor(_frontend.InputMetadata.Keys.First(), new DenseTensor<float>(mel, [1, Mels, frames]))]);
        using var encoded = _encoder!.Run([NamedOnnxValue.CreateFromTensor(_encoder.InputMetadata.Keys.First(), front.First().AsTensor<float>())]);
        var audio = encoded.First().AsTensor<float>();
        // One audio_pad is emitted per embedding row, taken from the second-to-last dimension.
        int audioTokens = audio.Dimensions[^2];
        int Id(string t) => _ids.TryGetValue(t, out var id) ? id : throw new InvalidDataException($"Token '{t}' missing from the Qwen3-ASR vocabulary");
        var ids = new List<long>();
        // "Ċ" is the byte-level token for a newline, per the mapping in ByteLevelDecode.
        foreach (var t in new[] { "<|im_start|>", "system", "Ċ", "<|im_end|>", "Ċ", "<|im_start|>", "user", "Ċ", "<|audio_start|>" }) ids.Add(Id(t));
        ids.AddRange(Enumerable.Repeat((long)Id("<|audio_pad|>"), audioTokens));
        foreach (var t in new[] { "<|audio_end|>", "<|im_end|>", "Ċ", "<|im_start|>", "assistant", "Ċ" }) ids.Add(Id(t));
        // If "<|endoftext|>" is absent, eos falls back to <|im_end|>, so the stop check still
        // works.
        int promptLength = ids.Count, end = Id("<|im_end|>"), eos = _ids.GetValueOrDefault("<|endoftext|>", end);
        var names = _decoder!.InputMetadata.Keys.ToArray();
        for (int step = 0; step < MaxNewTokens; step++)
        {
            ct.ThrowIfCancellationRequested();
            // Each step feeds the whole sequence so far, and only the logits at the last position
            // are used.
            using var output = _decoder.Run([
                NamedOnnxValue.CreateFromTensor(names[0], new DenseTensor<long>(ids.ToArray(), [1, ids.Count])),
                NamedOnnxValue.CreateFromTensor(names[1], audio)]);
            var logits = output.First().AsTensor<float>();
            int vocab = logits.Dimensions[^1], best = 0;
            // Greedy argmax; on ties the lowest id wins.
            for (int v = 1; v < vocab; v++) if (logits[0, ids.Count - 1, v] > logits[0, ids.Count - 1, best]) best = v;
            if (best == end || best == eos) break;
            ids.Add(best);
        }
        // Only tokens generated after the prompt are decoded. The stop token is never appended.
        return ByteLevelDecode(ids.Skip(promptLength).Select(i => _tokens[(int)i] ?? string.Empty));
    }

    /// <summary>
    /// Whisper-style features: 25 ms Hann frames every 10 ms, 128 Slaney mel bins, log10 clamped to
    /// 8 below the peak, scaled to (x + 4) / 4. Returned as [Mels, frames] row-major.
    /// </summary>
    private static float[] LogMel(float[] x, out int frames)
    {
        // At least one frame. For example, 16000 samples give 100 frames, and under 160 samples
        // still give 1.
        frames = Math.Max(1, x.Length / Hop);
        // NFft / 2 + 1 = 201 frequency bins.
        int bins = NFft / 2 + 1;
        var filters = MelFilters(bins);
        var mel = new float[Mels * frames];
        var re = new double[bins]; var im = new double[bins];
        // Twiddle tables: k * n % NFft indexes them, so the direct DFT needs no trig calls per
        // term.
        var cos = Enumerable.Range(0, NFft).Select(i => Math.Cos(2 * Math.PI * i / NFft)).ToArray();
        var sin = Enumerable.Range(0, NFft).Select(i => Math.Sin(2 * Math.PI * i / NFft)).ToArray();
        for (int f = 0; f < frames; f++)
        {
            Array.Clear(re); Array.Clear(im);
            for (int n = 0; n < NFft; n++)
            {
                // Frames are centred on f * Hop. Samples outside the input count as zero.
                int i = f * Hop + n - NFft / 2;
                double s = i >= 0 && i < x.Length ? x[i] * (0.5 - 0.5 * cos[n]) : 0;
                // A zero sample adds nothing to any bin, so skipping it leaves the result
                // unchanged.
                if (s == 0) continue;
                for (int k = 0; k < bins; k++) { re[k] += s * cos[k * n % NFft]; im[k] -= s * sin[k * n % NFft]; }
            }
            for (int m = 0; m < Mels; m++)
            {
                double e = 0;
                for (int k = 0; k < bins; k++) e += filters[m, k] * (re[k] * re[k] + im[k] * im[k]);
                // The 1e-10 floor keeps log10 finite, bottoming out at -10.
                mel[m * frames + f] = (float)Math.Log10(Math.Max(e, 1e-10));
            }
        }
        // The floor is relative to the loudest value in the whole clip. For example, a peak of 2
        // gives a floor of -6, and outputs fall in [-0.5, 1.5].
        var floor = mel.Max() - 8f;
        for (int i = 0; i < mel.Length; i++) mel[i] = (Math.Max(mel[i], floor) + 4f) / 4f;
        return mel;
    }

    private static double[,] MelFilters(int bins)
    {
        // Slaney scale: linear below 1 kHz at 200/3 Hz per mel (15 mel at 1 kHz), logarithmic
        // above.
        static double ToMel(double hz) => hz < 1000 ? hz / (200.0 / 3) : 15 + Math.Log(hz / 1000) / (Math.Log(6.4) / 27);
        static double ToHz(double mel) => mel < 15 ? mel * (200.0 / 3) : 1000 * Math.Exp((mel - 15) * (Math.Log(6.4) / 27));
        // Mels + 2 edges, evenly spaced in mel from 0 Hz to 8000 Hz.
        var points = Enumerable.Range(0, Mels + 2).Select(i => ToHz(ToMel(0) + (ToMel(8000) - ToMel(0)) * i / (Mels + 1))).ToArray();
        var w = new double[Mels, bins];
        for (int m = 0; m < Mels; m++)
            for (int k = 0; k < bins; k++)
            {
                // The bin spacing is 8000 / 200 = 40 Hz.
                double hz = k * 8000.0 / (bins - 1);
                double v = Math.Min((hz - points[m]) / (points[m + 1] - points[m]), (points[m + 2] - hz) / (points[m + 2] - points[m + 1]));
                // Triangle weights scaled by 2 / width, so every filter has the same area.
                w[m, k] = Math.Max(0, v) * 2 / (points[m + 2] - points[m]);
            }
        return w;
    }

    /// <summary>
    /// GPT-2 byte-level BPE: each byte is stored as a printable character; map them back to UTF-8.
    /// </summary>
    private static string ByteLevelDecode(IEnumerable<string> tokens)
    {
        var map = new Dictionary<char, byte>();
        int extra = 0;
        for (int b = 0; b < 256; b++)
        {
            // Bytes in these ranges map to the same code point. All other bytes map to 256, 257, …
            // in ascending byte order.
            bool printable = b is >= 33 and <= 126 or >= 161 and <= 172 or >= 174;
            map[(char)(printable ? b : 256 + extra++)] = (byte)b;
        }
        var bytes = new List<byte>();
        // "<|...|>" special tokens are dropped. Characters outside the map go in as their own
        // UTF-8 bytes.
        foreach (var c in string.Concat(tokens.Where(t => !(t.StartsWith("<|") && t.EndsWith("|>")))))
            if (map.TryGetValue(c, out var b)) bytes.Add(b); else bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
        // All bytes are decoded at once, because one UTF-8 character can be split across tokens.
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private void DisposeSessions()
    {
        _frontend?.Dispose(); _encoder?.Dispose(); _decoder?.Dispose();
        _frontend = _encoder = _decoder = null;
        _modelPath = null;
    }

    public void DisposeModel()
    {
        // The blocking Wait holds off until any in-flight transcription has finished.
        _lock.Wait();
        try { DisposeSessions(); } finally { _lock.Release(); }
    }

    public void Dispose() => DisposeModel();
}
