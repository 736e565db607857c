/*
 * Computes Kaldi-compatible 80-bin log mel filterbank features from 16 kHz float samples. The
 * Povey window, mel filters and FFT twiddle tables are built once in static initializers and
 * shared by every call. ComputeLogMel steps through frames 160 samples apart. For each frame it
 * pulls a 400-sample window with edge reflection, removes DC, applies pre-emphasis and the window,
 * and runs a 512-point FFT. It then sums the power spectrum through the sparse mel triangles
 * before taking the log.
 */
namespace BrasaVik.Core.Diarization;

public static class KaldiFbank
{
    public const int SampleRate = 16_000;
    public const int NumMelBins = 80;

    // Kaldi frame geometry for 16kHz: 25ms window -> 400 samples, 10ms shift -> 160 samples.
    private const int FrameLength = 400;
    private const int FrameShift = 160;
    private const int FftSize = 512;
    /// <summary>
    /// 256 bins; the power spectrum keeps bins 0..256 inclusive, which is 257 values.
    /// </summary>
    private const int NumFftBins = FftSize / 2;

    private const float PreemphCoeff = 0.97f;
    private const float LowFreqHz = 20f;
    private const float HighFreqHz = SampleRate / 2f - 400f; // 7600 (default high_freq of -400)
    private const float MelFloor = 1.1920929e-07f; // Kaldi's epsilon (FLT_EPSILON), guards log(0)

    private static readonly float[] PoveyWindow = BuildPoveyWindow();
    private static readonly MelFilter[] MelFilters = BuildMelFilters();
    private static readonly double[] TwiddleCos = BuildTwiddle(cosine: true);
    private static readonly double[] TwiddleSin = BuildTwiddle(cosine: false);

    /// <summary>
    /// A sparse triangle filter: Weights[i] applies to FFT bin FirstBin + i, over consecutive bins.
    /// </summary>
    private readonly record struct MelFilter(int FirstBin, float[] Weights);

    /// <summary>
    /// For example, 16000 samples (1 s) gives 16080 / 160 = 100 frames, and 100 samples gives 180 /
    /// 160 = 1 frame.
    /// </summary>
    public static int NumFrames(int numSamples) => (numSamples + NumMelBins) / FrameShift;

    private static float[] BuildPoveyWindow()
    {
        var window = new float[FrameLength];
        for (var i = 0; i < FrameLength; i++)
        {
            // A Hann curve over 400 points with denominator 399, so both ends are 0, then raised
            // to the power 0.85.
            var hann = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FrameLength - 1));
            window[i] = (float)Math.Pow(hann, 0.85);
        }

        return window;
    }

    private static double[] BuildTwiddle(bool cosine)
    {
        var table = new double[FftSize];
        for (var i = 0; i < FftSize; i++)
        {
            // Entry i holds e^(-2πi·i/512); the FFT only ever reads indices below 256.
            var angle = -2 * Math.PI * i / FftSize;
            table[i] = cosine ? Math.Cos(angle) : Math.Sin(angle);
        }

        return table;
    }

    private static double MelScale(double freqHz) => 1127.0 * Math.Log(1.0 + freqHz / 700.0);

    private static MelFilter[] BuildMelFilters()
    {
        var freqBinWidth = SampleRate / (double)FftSize; // 31.25 Hz
        var melLow = MelScale(LowFreqHz);
        // 82 equally spaced mel points (low edge, 80 centers, high edge) leave 81 gaps; filter m
        // spans points m, m+1 and m+2.
        var melDelta = (MelScale(HighFreqHz) - melLow) / (NumMelBins + 1);
        var filters = new MelFilter[NumMelBins];
        var column = new List<float>();

        for (var m = 0; m < NumMelBins; m++)
        {
            var leftMel = melLow + m * melDelta;
            var centerMel = melLow + (m + 1) * melDelta;
            var rightMel = melLow + (m + 2) * melDelta;

            var firstBin = -1;
            column.Clear();
            // Scans bins 0..256, 31.25 Hz apart. Bins on or beyond a triangle's edges get no
            // weight. Since mel rises with k, the first outside bin after the run ends the scan. A
            // filter with no interior bin keeps FirstBin 0 and an empty weight array, so its
            // energy is 0 and gets floored.
            for (var k = 0; k <= NumFftBins; k++)
            {
                var mel = MelScale(freqBinWidth * k);
                if (mel <= leftMel || mel >= rightMel)
                {
                    if (firstBin >= 0)
                    {
                        break;
                    }

                    continue;
                }

                // Weight rises linearly from 0 at the left edge to 1 at the center, then falls
                // back to 0 at the right edge.
                var weight = mel <= centerMel
                    ? (mel - leftMel) / (centerMel - leftMel)
                    : (rightMel - mel) / (rightMel - centerMel);
                if (firstBin < 0)
                {
                    firstBin = k;
                }

                column.Add((float)weight);
            }

            filters[m] = new MelFilter(firstBin < 0 ? 0 : firstBin, column.ToArray());
        }

        return filters;
    }

    /// <summary>
    /// Computes log mel filterbank features with Kaldi's semantics: frames = (samples + 80) / 160,
    /// 25ms Povey window, remove_dc_offset, preemphasis 0.97 (first sample against a replicated
    /// left edge), power spectrum, no dither, Kaldi mel scale log(1+f/700), energy floored at
    /// FLT_EPSILON, natural log, stored frame-major. Do not swap in librosa/WhisperFbank; the
    /// 3D-Speaker model was trained against Kaldi fbank.
    /// </summary>
    public static float[] ComputeLogMel(ReadOnlySpan<float> samples, out int numFrames)
    {
        // Empty input yields 0 frames and an empty array.
        numFrames = samples.Length >= 1 ? NumFrames(samples.Length) : 0;
        var result = new float[numFrames * NumMelBins];
        if (numFrames == 0)
        {
            return result;
        }

        // Work buffers are allocated once and reused for every frame.
        var windowed = new double[FrameLength];
        var re = new double[FftSize];
        var im = new double[FftSize];
        var power = new double[NumFftBins + 1];

        for (var frame = 0; frame < numFrames; frame++)
        {
            ExtractWindow(samples, frame, windowed);

            // Kaldi's order: mean over the full uncentered window, subtract it (remove_dc_offset),
            // then reverse-order in-place preemphasis where the first sample reflects off the
            // replicated left edge (cur - 0.97 * cur, i.e. coefficient 0.97 against itself).
            var sum = 0.0;
            for (var i = 0; i < FrameLength; i++)
            {
                sum += windowed[i];
            }

            var dcOffset = sum / FrameLength;
            for (var i = 0; i < FrameLength; i++)
            {
                windowed[i] -= dcOffset;
            }

            // Running from the end backwards means windowed[i - 1] still holds its DC-removed
            // value when sample i reads it.
            for (var i = FrameLength - 1; i > 0; i--)
            {
                windowed[i] -= PreemphCoeff * windowed[i - 1];
            }

            windowed[0] -= PreemphCoeff * windowed[0];

            // Cleared on every frame because the FFT works in place and indices 400..511 must stay
            // zero padding.
            Array.Clear(re);
            Array.Clear(im);
            for (var i = 0; i < FrameLength; i++)
            {
                re[i] = windowed[i] * PoveyWindow[i];
            }

            Fft(re, im);
            // Real input gives a mirrored spectrum, so only bins 0..256 are kept.
            for (var k = 0; k <= NumFftBins; k++)
            {
                power[k] = re[k] * re[k] + im[k] * im[k];
            }

            // Frame-major layout: feature (frame, m) sits at frame * 80 + m.
            var frameOffset = frame * NumMelBins;
            for (var m = 0; m < NumMelBins; m++)
            {
                var filter = MelFilters[m];
                var energy = 0.0;
                for (var i = 0; i < filter.Weights.Length; i++)
                {
                    energy += filter.Weights[i] * power[filter.FirstBin + i];
                }

                if (energy < MelFloor)
                {
                    energy = MelFloor;
                }

                result[frameOffset + m] = (float)Math.Log(energy);
            }
        }

        return result;
    }

    // Kaldi pads with reflection at the utterance edges (src/feat/feature-window.cc:
    // "index = reverse_pad_length - (index - wave_dim + 1)"): sample -1 becomes index 0
    // (the first sample itself), sample -2 becomes index 1, etc.
    private static void ExtractWindow(ReadOnlySpan<float> wave, int frame, Span<double> dest)
    {
        var waveDim = wave.Length;
        // Each window is centered on frame * 160 + 80; for example, frame 0 covers indices
        // -120..279 and frame 1 covers 40..439.
        var start = frame * FrameShift + NumMelBins - (FrameLength / 2);
        for (var i = 0; i < FrameLength; i++)
        {
            var src = start + i;
            // A single reflection can overshoot the opposite edge when the input is short, so the
            // loop repeats. With 10 samples, index -120 bounces through 119, -100, 99, ... 19 and
            // ends at 0.
            while (src < 0 || src >= waveDim)
            {
                src = src < 0 ? -src - 1 : 2 * waveDim - 1 - src;
            }

            dest[i] = wave[src];
        }
    }

    // Iterative radix-2 Cooley-Tukey FFT matching Kaldi's SplitRadixRealFft output:
    // X[k] = sum_n x[n] * exp(-2*pi*i * k * n / N).
    private static void Fft(Span<double> re, Span<double> im)
    {
        // n must be a power of two (512 here). This first loop applies the bit-reversal
        // permutation, with j tracking the reversed index of i.
        var n = re.Length;
        var j = 0;
        for (var i = 1; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }

            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // Butterfly passes for sizes 2, 4, ... n. The stride maps k to angle -2πk/len; for
        // example, len 8 gives stride 64, and k = 1 reads table entry 64, which is e^(-2πi/8).
        for (var len = 2; len <= n; len <<= 1)
        {
            var stride = n / len;
            var half = len >> 1;
            for (var block = 0; block < n; block += len)
            {
                for (var k = 0; k < half; k++)
                {
                    var twiddleIndex = k * stride;
                    var wc = TwiddleCos[twiddleIndex];
                    var ws = TwiddleSin[twiddleIndex];

                    var even = block + k;
                    var odd = block + k + half;
                    // Complex product of the odd element and the twiddle factor (wc + i·ws).
                    var vr = (re[odd] * wc) - (im[odd] * ws);
                    var vi = (re[odd] * ws) + (im[odd] * wc);

                    re[odd] = re[even] - vr;
                    im[odd] = im[even] - vi;
                    re[even] += vr;
                    im[even] += vi;
                }
            }
        }
    }
}
