using BrasaVik.Abstractions.Audio;

namespace BrasaVik.Core.Audio;

/// <summary>
/// 2nd-order Butterworth lowpass filter to remove high-frequency sibilance/hiss.
/// Low latency, no allocation per sample. Processes float PCM in place.
/// </summary>
public sealed class BiquadLowpassFilter : IAudioFilter
{
    // Tunable values — change these to adjust filter behavior
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Must stay below half the sample rate passed to Initialize; at 16 kHz the Nyquist limit is 8
    /// kHz.
    /// </summary>
    internal const float CutoffHz = 7500f;
    private const float Q = 0.7071068f; // Butterworth: no resonance

    private float _b0, _b1, _b2, _a1, _a2;
    private float _s1, _s2;

    public string Name => "LowpassFilter";

    public void Initialize(int sampleRate)
    {
        // Coefficients follow the standard RBJ biquad lowpass form, normalized by a0 so the loop
        // needs no division.
        var omega = 2f * MathF.PI * CutoffHz / sampleRate;
        var sin = MathF.Sin(omega);
        var cos = MathF.Cos(omega);
        var alpha = sin / (2f * Q);

        var a0 = 1f + alpha;
        var invA0 = 1f / a0;

        _b0 = (1f - cos) / 2f * invA0;
        _b1 = (1f - cos) * invA0;
        _b2 = (1f - cos) / 2f * invA0;
        _a1 = -2f * cos * invA0;
        _a2 = (1f - alpha) * invA0;

        // Coefficients change with the rate, so old state is cleared to avoid a click from stale
        // history.
        Reset();
    }

    public void ProcessInPlace(float[] samples, int count)
    {
        if (!IsEnabled) return;
        // Transposed direct form II: two state values carry across calls, so consecutive buffers
        // filter as one continuous stream.
        var s1 = _s1;
        var s2 = _s2;
        var b0 = _b0;
        var b1 = _b1;
        var b2 = _b2;
        var a1 = _a1;
        var a2 = _a2;

        for (int i = 0; i < count; i++)
        {
            var x = samples[i];
            var y = b0 * x + s1;
            s1 = b1 * x - a1 * y + s2;
            s2 = b2 * x - a2 * y;
            samples[i] = y;
        }

        _s1 = s1;
        _s2 = s2;
    }

    public void Reset()
    {
        _s1 = 0;
        _s2 = 0;
    }
}
