namespace BrasaVik.Core.Audio;

/// <summary>
/// Detects continuous stationary background noise (HVAC fans, machinery hum, computer fan) that
/// the neural VAD classifier misfires on as "speech" even after threshold calibration.
///
/// Discriminator: rolling-window statistics over recent frame RMS / peak values.
/// - True speech has high temporal variance (peaks differ sharply from RMS).
/// - Stationary noise sustains a near-constant amplitude envelope — low crest factor, low RMS coefficient of variation.
///
/// The detector is independent of the speech recognizer and <see cref="SileroVadService"/>
/// internals and consumes raw PCM bytes (Int16 little-endian, production recording format) so it can be plugged
/// before any frame-level ASR call.
/// </summary>
public sealed class StationaryNoiseDetector
{
    private readonly float[] _rmsRing;
    private readonly float[] _peakRing;
    private readonly int _windowSize;
    private int _writePos;
    private int _filledCount;

    private readonly float _maxCrestFactor;
    private readonly float _maxRmsCov;
    private readonly float _minMeaningfulRms;

    /// <param name="windowFrames">Number of frames kept in the rolling window. Default 30 (≈900 ms at 30 ms/frame) to smooth over speech gaps.</param>
    /// <param name="maxCrestFactor">Maximum allowed peak/rms ratio to classify as stationary. Speech typically peaks at 4×–10× RMS; HVAC ducts measure ~2.6×–3.3×; engines/fans/motors measure ~2.3×–2.5× (round window average) and are below this gate either way.</param>
    /// <param name="maxRmsCov">Maximum allowed RMS coefficient of variation (stddev / mean). True noise floors move far less than speech envelopes (real speech fluctuates ~0.15–0.5 in PCM Int16 magnitudes).</param>
    /// <param name="minMeaningfulRms">Minimum average RMS required to consider the signal at all. Avoids treating digital silence as stationary noise. Default 50 (Int16 PCM).</param>
    public StationaryNoiseDetector(int windowFrames = 30,
                                   float maxCrestFactor = 3.5f,
                                   float maxRmsCov = 0.15f,
                                   float minMeaningfulRms = 50f)
    {
        // Fewer than 4 frames is rejected; the window must hold enough frames for its variance to
        // be computed.
        if (windowFrames < 4)
            throw new ArgumentOutOfRangeException(nameof(windowFrames));

        _windowSize = windowFrames;
        _rmsRing = new float[windowFrames];
        _peakRing = new float[windowFrames];
        _maxCrestFactor = maxCrestFactor;
        _maxRmsCov = maxRmsCov;
        _minMeaningfulRms = minMeaningfulRms;
    }

    /// <summary>True once the window is full and the classifier has a valid answer.</summary>
    public bool HasEnoughHistory => _filledCount >= _windowSize;

    /// <summary>
    /// Classifies a single frame of Int16 PCM bytes and updates the rolling window.
    /// Returns true if the frame is part of a stationary-noise signal.
    /// </summary>
    public bool ClassifyFrame(byte[] pcm, int offset, int length)
    {
        // The byte overload computes RMS and peak on the Int16 scale. Float callers must use
        // matching units, or the Int16-scaled default of minMeaningfulRms will gate almost
        // everything.
        ComputeFrameStats(pcm, offset, length, out var rms, out var peak);
        return Push(rms, peak);
    }

    /// <summary>
    /// Classifies a frame already converted to float (e.g., VAD's normalized buffer). Same semantics.
    /// </summary>
    public bool ClassifyFrame(float frameRms, float framePeak)
    {
        return Push(frameRms, framePeak);
    }

    public void Reset()
    {
        Array.Clear(_rmsRing);
        Array.Clear(_peakRing);
        _writePos = 0;
        _filledCount = 0;
    }

    private bool Push(float rms, float peak)
    {
        _rmsRing[_writePos] = rms;
        _peakRing[_writePos] = peak;
        // The ring overwrites the oldest entry. Statistics are computed over the whole window, so
        // the order of entries does not matter.
        _writePos = (_writePos + 1) % _windowSize;
        if (_filledCount < _windowSize) _filledCount++;

        // Until the window has filled, every frame is reported as not stationary. After a Reset,
        // this applies to the next windowFrames frames again.
        if (_filledCount < _windowSize) return false; // not enough history yet

        double rmsSum = 0, peakSum = 0;
        for (var i = 0; i < _windowSize; i++)
        {
            rmsSum += _rmsRing[i];
            peakSum += _peakRing[i];
        }
        var avgRms = rmsSum / _windowSize;
        var avgPeak = peakSum / _windowSize;

        // A quiet window is never classified as stationary, however flat it is.
        if (avgRms < _minMeaningfulRms) return false; // essentially digital silence — not stationary noise

        // Coefficient of variation of RMS over the window
        double varSum = 0;
        for (var i = 0; i < _windowSize; i++)
        {
            var d = _rmsRing[i] - avgRms;
            varSum += d * d;
        }
        var stdRms = Math.Sqrt(varSum / _windowSize);
        // avgRms is at least _minMeaningfulRms here, so the fallback values only matter when that
        // threshold is zero or below.
        var rmsCov = avgRms > 0 ? stdRms / avgRms : float.MaxValue;

        var crest = avgRms > 0 ? avgPeak / avgRms : float.MaxValue;

        // Both tests must pass. Example: an average peak of 300 over an average RMS of 100 gives a
        // crest of 3.0, which is under the default 3.5.
        return crest < _maxCrestFactor && rmsCov < _maxRmsCov;
    }

    private static void ComputeFrameStats(byte[] pcm, int offset, int length, out float rms, out float peak)
    {
        // An empty or one-byte frame still counts as a zero entry and is pushed into the window.
        if (length <= 1) { rms = 0; peak = 0; return; }

        double sum = 0;
        var maxAbs = 0;
        // An odd trailing byte is ignored. For example, 641 bytes are read as 320 samples.
        var end = offset + length - (length & 1); // use only complete samples
        for (var i = offset; i < end; i += 2)
        {
            var sample = (short)(pcm[i] | (pcm[i + 1] << 8));
            // The sample is held as an int here, so -32768 becomes 32768 with no overflow.
            var abs = sample < 0 ? -sample : sample;
            if (abs > maxAbs) maxAbs = abs;
            sum += (double)sample * sample;
        }
        var sampleCount = (end - offset) / 2;
        rms = (float)Math.Sqrt(sum / sampleCount);
        peak = maxAbs;
    }
}
