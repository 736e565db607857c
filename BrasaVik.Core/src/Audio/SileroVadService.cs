using System;
using System.Collections.Generic;
using System.IO;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Onnx;
using BrasaVik.Core.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Voice activity detection using Silero VAD v5 ONNX model.
/// Detects speech presence in 16kHz mono audio frames (platform-configurable size, typically 20ms).
/// </summary>
public class SileroVadService : IVadService, IDisposable
{
    private readonly ILogger<SileroVadService> _logger;
    private readonly IAudioPlatformConfig _platformConfig;
    private readonly PipelineDebugCapture _debugCapture;
    private readonly IStoragePathResolver _resolver;
    private InferenceSession? _session;
    /// <summary>
    /// Holds the model's recurrent state between frames; it is overwritten from the "stateN" output
    /// after every run and zeroed by both resets and by the silence-based LSTM reset.
    /// </summary>
    private float[] _state = new float[2 * 1 * 128]; // recurrent state [2, 1, 128]
    /// <summary>
    /// The run reads this copy rather than _state, so _state can be refreshed from the output
    /// without touching memory an OrtValue was built over.
    /// </summary>
    private readonly float[] _stateInputCopy = new float[2 * 1 * 128]; // copy for OrtValue (ORT takes ownership)
    private readonly RunOptions _runOptions = new(); // owned by this service, disposed in Dispose()
    private readonly string[] _outputNames = ["output", "stateN"]; // cached to avoid per-frame array allocation
    private bool _wasSpeech;
    private float _speechOnThreshold = 0.5f;
    private float _speechOffThreshold = 0.25f;
    private int _inferenceCount;
    private float _maxProbability;
    private float _smoothedProbability;
    /// <summary>
    /// Decay of 0.95 per frame halves the smoothed value in about 13.5 frames (0.95^13.5 ≈ 0.5); at
    /// 20 ms frames that is roughly 270 ms.
    /// </summary>
    private const float DecayFactor = 0.95f; // Fast decay (~13 frame half-life) for responsive speech-pause detection

    // VAD uses 16kHz (model requirement)
    private const int SampleRate = 16000;
    private readonly int _vadFrameSize; // e.g. 320 (20ms) or 1280 (80ms)

    // VAD context window: 64 samples from previous frame prepended to each inference input
    private const int ContextSize = 64;
    private readonly float[] _context;
    private readonly float[] _contextPlusFrame;

    // Accumulate samples until we have exactly _vadFrameSize
    private readonly float[] _frameBuffer;
    private readonly float[] _normalizedBuffer;
    private int _frameBufferPos;

    // Platform-configured LSTM reset behavior
    private readonly bool _lstmResetEnabled;
    /// <summary>
    /// Counts frames in a row whose raw probability is below the off threshold; any frame at or
    /// above it sets the count back to zero.
    /// </summary>
    private int _consecutiveSilenceFrames;
    private readonly int _silenceResetThreshold; // ~1s of consecutive silence

    // --- Adaptive gain (AGC) ---
    // Scales input so VAD model sees signals at a calibrated RMS, regardless of mic input level.
    private const int CalibrationFrames = 30; // ~600ms
    /// <summary>
    /// Example: a trimmed noise RMS of 0.001 gives a noise gain of 0.02 / 0.001 = 20x, before the
    /// peak cap and the [1, gainCap] clamp are applied.
    /// </summary>
    private const float TargetNoiseRms = 0.02f; // target noise level in Int16 scale (stable across devices)
    private const float MaxGain = 100f;
    /// <summary>
    /// A peak of 0.35 during calibration caps the gain at 0.7 / 0.35 = 2x, so that peak lands at
    /// 0.7 after scaling.
    /// </summary>
    private const float TargetPeakAmplitude = 0.7f; // gain floor: normalize loud transients (typing clicks) to match wake word level
    /// <summary>
    /// At or below this peak the calibration window has shown nothing louder than noise, so no peak
    /// cap is derived and post-calibration adaptation is armed instead.
    /// </summary>
    private const float MinPeakForAdaptive = 0.02f; // peak above this → can't determine gain source yet → defer
    private float _vadGain = 1f;
    private readonly List<float> _calibrationRmsValues = new(CalibrationFrames);
    private float _calibrationMaxPeak; // track max peak per-frame during calibration
    public int VadFrameSize => _vadFrameSize;
    public float CalibratedGain => _vadGain;
    public float CalibratedNoiseRms => _calibratedNoiseRms;
    public bool IsCalibrated => _calibrated;
    /// <summary>Bypass Layer 2 gain for test-file feeding (gain = 1.0).</summary>
    public bool BypassGain { get; set; }

    /// <summary>
    /// Maximum gain for calibration. Default (100×) handles most production mics.
    /// Auto-tune sets this to 1.0 (disables Layer 2). Takes priority over MaxGain.
    /// </summary>
    public float? MaxGainOverride { get; set; }

    /// <summary>
    /// Override the calibration delay (frames) skipped before measuring the noise floor. Default is 0.
    /// </summary>
    public int CalibrationDelayFrames { get; set; }
    private bool _calibrated; // true once calibration completes, false after Reset()
    private float _calibratedNoiseRms; // trimmed-mean noise RMS from calibration (for diagnostics/headroom)

    // Post-calibration adaptation: if calibration saw max_peak <= 0.02 (safe floor),
    // gain was set without a peak constraint. After calibration, extend peak tracking for up to
    // PostAdaptFrames more frames to re-derive gain from actual observed voice peaks.
    private bool _needsPostCalibrationAdaptation;
    private const int PostAdaptFrames = 30; // ~600ms extra observation
    private int _postAdaptFrameCount;
    private float _postAdaptMaxPeak;

    /// <summary>
    /// Last normalized input passed to the VAD model (context + gain-applied frame).
    /// Exposed for testing and diagnostics.
    /// </summary>
    internal ReadOnlySpan<float> TestOnlyLastModelInput => _contextPlusFrame;

    /// <summary>
    /// Force-set calibration state for testing.
    /// </summary>
    internal void TestOnlyForceCalibration(float gain, float noiseRms)
    {
        _vadGain = gain;
        _calibratedNoiseRms = noiseRms;
        _calibrated = true;
    }

    public event EventHandler<VadStateChangedEventArgs>? StateChanged;


    public bool IsModelLoaded => _session != null;

    public SileroVadService(IStoragePathResolver resolver, ILogger<SileroVadService> logger, IAudioPlatformConfig platformConfig, PipelineDebugCapture debugCapture)
    {
        _resolver = resolver;
        _logger = logger;
        _platformConfig = platformConfig;
        _debugCapture = debugCapture;
        _vadFrameSize = platformConfig.VadFrameSize;
        _frameBuffer = new float[_vadFrameSize];
        _normalizedBuffer = new float[_vadFrameSize];
        _context = new float[ContextSize]; // 64 samples of zeros initially
        _contextPlusFrame = new float[ContextSize + _vadFrameSize];
        _lstmResetEnabled = platformConfig.VadLstmResetEnabled;
        // Integer division: 320-sample frames give 16000 / 320 = 50 frames per second, and
        // 1280-sample frames give 12. A frame size above 16000 would make this zero, and the
        // modulo in RunInference would then divide by zero.
        _silenceResetThreshold = SampleRate / _vadFrameSize; // ~1 second of consecutive silence
        _logger.LogInformation("VAD platform config: frameSize={FrameSize}, lstmReset={LstmReset}, silenceResetThreshold={Threshold}",
            _vadFrameSize, _lstmResetEnabled, _silenceResetThreshold);
        TryLoadModel();
    }



    /// <summary>
    /// Attempts to load the model if not already loaded. Safe to call multiple times —
    /// no-op if the model is already loaded. Called after extracting embedded models.
    /// </summary>
    public void ReloadModel()
    {
        // Loading happens only once; a second call does not replace a session that already exists.
        if (_session != null) return;
        TryLoadModel();
    }

    private void TryLoadModel()
    {
        var modelPath = Path.Combine(_resolver.ModelsDirectory, "silero_vad.onnx");

        if (File.Exists(modelPath))
        {
            try
            {
                // The options are disposed when this block ends. The session has already been
                // built from them by then.
                using var so = BrasaVik.Core.Onnx.OnnxThreadingOptions.CreateNonSpinning(intraOpThreads: 1);
                _session = new InferenceSession(modelPath, so);
                _logger.LogInformation("Silero VAD model loaded from {Path} (1 intra-op thread, spinning disabled)", modelPath);

                foreach (var input in _session.InputMetadata)
                    _logger.LogInformation("  VAD model input: {Name} type={Type} shape=[{Shape}]",
                        input.Key, input.Value.ElementDataType, string.Join(",", input.Value.Dimensions));
                foreach (var output in _session.OutputMetadata)
                    _logger.LogInformation("  VAD model output: {Name} type={Type} shape=[{Shape}]",
                        output.Key, output.Value.ElementDataType, string.Join(",", output.Value.Dimensions));
            }
            catch (Exception ex)
            {
                // A failed load leaves _session null. ProcessAudioFrame then reports constant
                // speech, and ReloadModel may try the load again.
                _logger.LogError(ex, "Failed to load Silero VAD model");
            }
        }
        else
        {
            _logger.LogDebug("Silero VAD model not found at {Path} yet — will be loaded after embedded extraction.", modelPath);
        }
    }

    public void ProcessAudioFrame(ReadOnlySpan<float> samples)
    {
        // With no model loaded, a single speech-on event is raised and no frames are buffered.
        // Input arriving before the model loads is therefore never calibrated or inferred.
        if (_session == null)
        {
            // No model available — pass audio through so the pipeline stays alive
            if (!_wasSpeech)
            {
                _wasSpeech = true;
                StateChanged?.Invoke(this, new VadStateChangedEventArgs
                {
                    IsSpeechDetected = true,
                    Probability = 1.0f
                });
            }
            return;
        }

        // Accumulate samples into platform-sized frames
        int inputOffset = 0;
        // Input of any length is cut into exact _vadFrameSize frames. Leftover samples stay in
        // _frameBuffer and are completed by the next call, so one call can run inference zero or
        // many times.
        while (inputOffset < samples.Length)
        {
            int remaining = _vadFrameSize - _frameBufferPos;
            int toCopy = Math.Min(remaining, samples.Length - inputOffset);

            samples.Slice(inputOffset, toCopy).CopyTo(_frameBuffer.AsSpan(_frameBufferPos));
            _frameBufferPos += toCopy;
            inputOffset += toCopy;

            if (_frameBufferPos >= _vadFrameSize)
            {
                // RunInference catches its own exceptions, so a failed frame is dropped and the
                // buffer position is still reset.
                RunInference(_frameBuffer);
                _frameBufferPos = 0;
            }
        }
    }

    private void RunInference(float[] frameSamples)
    {
        try
        {
            // Compute raw frame RMS before gain (used for calibration and diagnostics)
            double sumSquared = 0;
            for (var i = 0; i < frameSamples.Length; i++)
                sumSquared += frameSamples[i] * frameSamples[i];
            var rawFrameRms = (float)Math.Sqrt(sumSquared / frameSamples.Length);

            // --- Adaptive gain calibration ---
            // After calibration delay, record noise floor and compute gain.
            // CalibrationDelayFrames configures how many frames to skip first (default 0).
            if (!_calibrated && _inferenceCount >= CalibrationDelayFrames)
            {
                _calibrationRmsValues.Add(rawFrameRms);

                // Track max peak per-frame during calibration (not from cumulative _maxProbability
                // which is reset mid-calibration and can miss a spike in the first frame).
                for (var i = 0; i < frameSamples.Length; i++)
                {
                    var absVal = MathF.Abs(frameSamples[i]);
                    if (absVal > _calibrationMaxPeak)
                        _calibrationMaxPeak = absVal;
                }

                if (_calibrationRmsValues.Count >= CalibrationFrames)
                {
                    // Trimmed mean (lower half of the sorted frames) makes the RMS estimate resilient
                    // to transients (typing, clicks) in quiet recording environments.
                    _calibrationRmsValues.Sort();
                    // Only the quietest 15 of the 30 sorted frames are averaged. Up to half the
                    // window can hold speech or clicks and the noise estimate is left unaffected.
                    var trimmedCount = CalibrationFrames / 2;
                    double sumRms = 0;
                    for (var i = 0; i < trimmedCount; i++)
                        sumRms += _calibrationRmsValues[i];
                    var noiseRms = sumRms / trimmedCount;

                    // Calibrate gain using two objectives:
                    //   1. Noise floor control: scale so the model sees mostly noise (low probability)
                    //   2. Peak safety: cap gain so max recorded peak doesn't exceed TargetPeakAmplitude
                    //      (prevents speech-level clipping when calibration was too low)
                    var gainCap = MaxGainOverride ?? MaxGain;
                    var peakSafetyGain = _calibrationMaxPeak > MinPeakForAdaptive
                        ? TargetPeakAmplitude / _calibrationMaxPeak
                        : gainCap; // no voice observed — no peak constraint

                    // Guards the division below. A near-zero noise floor would otherwise produce
                    // an infinite gain.
                    if (noiseRms > 0.000001)
                    {
                        var noiseGain = TargetNoiseRms / (float)noiseRms;
                        // The smaller of the two gains wins, then the result is clamped to [1,
                        // gainCap]. Calibration never attenuates below unity and never exceeds the
                        // cap.
                        _vadGain = Math.Clamp(Math.Min(noiseGain, peakSafetyGain), 1.0f, gainCap);
                    }
                    else
                    {
                        // Digital silence fallback: use MaxGainOverride if set (auto-tune),
                        // otherwise use TargetPeakAmplitude for peak normalization.
                        _vadGain = MaxGainOverride.HasValue
                            ? Math.Clamp(peakSafetyGain, 1.0f, MaxGainOverride.Value)
                            : Math.Clamp(peakSafetyGain, 1.0f, MaxGain);
                    }

                    _calibrated = true;
                    _calibratedNoiseRms = (float)noiseRms;

                    // If calibration was quiet (max_peak <= 0.02), gain was set without a peak constraint.
                    // Set up post-calibration adaptation to re-derive correct gain from observed peaks.
                    _needsPostCalibrationAdaptation = _calibrationMaxPeak <= MinPeakForAdaptive;

                    _logger.LogInformation("VAD calibrated: trimmedNoiseRms={Rms:F5}, gain={Gain:F1}x (target={Target:F3}, peakSafe={PeakSafe:F1}x, maxPeak={MaxPeak:F4}, frames={Total}, used lower {Used}, postAdapt={PostAdapt})",
                        noiseRms, _vadGain, TargetNoiseRms, peakSafetyGain, _calibrationMaxPeak, CalibrationFrames, trimmedCount, _needsPostCalibrationAdaptation);

                    if (_vadGain >= 10f)
                        _logger.LogWarning("VAD: high gain ({Gain:F1}x) — mic input is very quiet (noiseRms={Rms:F5}). " +
                            "If wake word is hard to trigger, try boosting mic volume in OS settings or increase WakeWordAudioCapture.InputGain.",
                            _vadGain, noiseRms);
                }
            }

            // --- Post-calibration adaptation (safe path) ---
            // If calibration saw max_peak <= 0.02, gain was set without a peak constraint.
            // Extend peak tracking for PostAdaptFrames more frames and re-derive gain
            // from observed voice peaks.
            if (_needsPostCalibrationAdaptation)
            {
                var frameMaxPeak = 0f;
                for (var i = 0; i < frameSamples.Length; i++)
                {
                    var absVal = MathF.Abs(frameSamples[i]);
                    if (absVal > frameMaxPeak) frameMaxPeak = absVal;
                }

                // Frames at noise level are not counted. Adaptation only ends after 30 frames that
                // actually carry a peak, however long that takes.
                if (frameMaxPeak > MinPeakForAdaptive)
                {
                    if (frameMaxPeak > _postAdaptMaxPeak)
                        _postAdaptMaxPeak = frameMaxPeak;
                    _postAdaptFrameCount++;

                    // The gain is only ever lowered, never raised, and not below 1x. Example: a
                    // peak of 0.14 gives 0.7 / 0.14 = 5x.
                    var newGain = TargetPeakAmplitude / _postAdaptMaxPeak;
                    if (newGain < _vadGain)
                        _vadGain = Math.Max(newGain, 1.0f);

                    if (_postAdaptFrameCount >= PostAdaptFrames)
                    {
                        _logger.LogInformation("VAD post-calibration adapt complete: gain={Gain:F1}x (maxPeak={Peak:F4}, frames={Frames})",
                            _vadGain, _postAdaptMaxPeak, _postAdaptFrameCount);
                        _needsPostCalibrationAdaptation = false;
                    }
                }
            }

            // --- Normalize input with adaptive gain ---
            // BypassGain is for test-file feeding only.
            // It must NEVER be true when reading from the real microphone.
            var gain = BypassGain ? 1.0f : _vadGain;
            for (var i = 0; i < frameSamples.Length; i++)
                _normalizedBuffer[i] = Math.Clamp(frameSamples[i] * gain, -1.0f, 1.0f);

            if (_inferenceCount == 0)
                _logger.LogInformation("VAD first frame: rms={Rms:F5}, gain={Gain:F1}x, normalizedRms={NormRms:F5}",
                    rawFrameRms, gain, rawFrameRms * gain);

            _debugCapture.RecordAudioFrame(frameSamples, _normalizedBuffer);

            // VAD v5 requires a 64-sample context window prepended to each inference input.
            // Input: [64 samples from previous frame] + [platform-sized current frame] = [vadFrameSize+64].
            Array.Copy(_context, 0, _contextPlusFrame, 0, ContextSize);
            Array.Copy(_normalizedBuffer, 0, _contextPlusFrame, ContextSize, _vadFrameSize);

            // Create input tensors using OrtValue to avoid .NET pinned-GC corruption.
            using var inputTensor = OrtValue.CreateTensorValueFromMemory(_contextPlusFrame, [1, ContextSize + _vadFrameSize]);
            // The sample rate is passed as a scalar tensor, which is why the shape is empty.
            using var srTensor = OrtValue.CreateTensorValueFromMemory(new long[] { SampleRate }, []);

            // ORT takes ownership of the memory backing OrtValue.CreateTensorValueFromMemory,
            // so writing _state again corrupts the already-running inference. Use a
            // per-inference copy instead and refresh _state after Run() returns.
            Array.Copy(_state, _stateInputCopy, _state.Length);
            // Built from the copy, so the recurrent state stays unchanged until after Run returns.
            using var stateTensor = OrtValue.CreateTensorValueFromMemory(_stateInputCopy, [2, 1, 128]);

            var inputs = new Dictionary<string, OrtValue>
            {
                ["input"] = inputTensor,
                ["sr"] = srTensor,
                ["state"] = stateTensor,
            };

            // The output names are fixed in this order. results[0] is the probability and
            // results[1] is the new recurrent state.
            using var results = _session.Run(_runOptions, inputs, _outputNames);

            // Extract probability from output
            var output = results[0];
            var probability = output.GetTensorDataAsSpan<float>()[0];

            // Update recurrent state for next inference
            var newState = results[1].GetTensorDataAsSpan<float>();
            // Copying is limited to the shorter of the two lengths. If the output size ever
            // differed, the remaining state values would be left as they were.
            newState.CopyTo(_state.AsSpan(0, Math.Min(newState.Length, _state.Length)));

            // Shift context window: save last 64 samples of current frame for next inference.
            // Must happen after input tensors are constructed — _contextPlusFrame has the current context.
            Array.Copy(_contextPlusFrame, _vadFrameSize, _context, 0, ContextSize);

            // Decay-hold smoother: complements the LSTM reset mechanism.
            // LSTM alone can't bridge intra-word gaps during natural speech, but always-on
            // smoothing would delay the off-transition by the full half-life (~13 frames for 0.95).
            // Fast rise (latch to max) captures speech onset immediately.
            // Fast decay (0.95/frame ~ 13 frames half-life) gives responsive pause detection.
            _smoothedProbability = probability > _smoothedProbability
                ? probability
                : _smoothedProbability * DecayFactor;

            // LSTM reset: clear recurrent state during significant silence.
            // This allows immediate re-detection when speech resumes, preventing missed
            // second wake words when the previous utterance's state is still saturated.
            if (_lstmResetEnabled)
            {
                if (probability < _speechOffThreshold)
                {
                    _consecutiveSilenceFrames++;
                    // Half of one second's worth of frames. Example: 50 / 2 = 25 frames, which is
                    // 500 ms at 20 ms per frame.
                    var resetThreshold = _silenceResetThreshold / 2; // Reset after ~0.5s of consecutive silence
                    if (_consecutiveSilenceFrames >= resetThreshold)
                    {
                        // Clear LSTM state AND context window
                        Array.Clear(_state);
                        Array.Clear(_context);
                        _consecutiveSilenceFrames = 0;
                        _logger.LogTrace("VAD: LSTM state reset after {Frames} low-probability frames", resetThreshold);
                    }
                }
                else
                {
                    _consecutiveSilenceFrames = 0;
                }
            }

            // This uses the index before the increment, so the first recorded frame is 0.
            _debugCapture.RecordProbability(_inferenceCount, probability, _smoothedProbability, rawFrameRms, gain);

            _inferenceCount++;
            // Tracks the peak of the smoothed value, not the raw probability, over the current
            // stats window.
            _maxProbability = Math.Max(_maxProbability, _smoothedProbability);

            // Log probability stats periodically
            if (_inferenceCount % _silenceResetThreshold == 0)
            {
                _logger.LogTrace("VAD stats: maxProb={MaxProb:F3}, smoothed={Smoothed:F3}, raw={Raw:F3}, onThr={OnThr:F2}, offThr={OffThr:F2}, gain={Gain:F1}x, speech={Speech}, frames={Count}",
                    _maxProbability, _smoothedProbability, probability, _speechOnThreshold, _speechOffThreshold, gain, _wasSpeech, _inferenceCount);
                _maxProbability = 0f; // reset for next window
            }

            // Hysteresis: use high threshold for onset, low threshold for offset
            bool isSpeech = _wasSpeech
                ? _smoothedProbability >= _speechOffThreshold   // currently speech → stay above offset threshold
                : _smoothedProbability >= _speechOnThreshold;    // currently silence → need to exceed onset threshold

            if (isSpeech != _wasSpeech)
            {
                _wasSpeech = isSpeech;
                StateChanged?.Invoke(this, new VadStateChangedEventArgs
                {
                    IsSpeechDetected = isSpeech,
                    Probability = _smoothedProbability
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VAD inference error");
        }
    }

    public void SetSpeechThreshold(float threshold)
    {
        _speechOnThreshold = Math.Clamp(threshold, 0.01f, 1.0f);
        // Example: setting 0.5 gives on = 0.5 and off = 0.25. Any input below 0.01 is raised to
        // 0.01, which gives off = 0.005.
        _speechOffThreshold = _speechOnThreshold * 0.5f; // 2:1 hysteresis ratio (flickering prevention)
        _logger.LogInformation("VAD speech threshold set to on={OnThreshold:F2}, off={OffThreshold:F2}", _speechOnThreshold, _speechOffThreshold);
    }

    /// <summary>
    /// Soft reset for detection state transitions (e.g., wake word → VAD).
    /// Clears LSTM state so the model can immediately detect new speech.
    /// Preserves calibrated gain and calibration state.
    /// </summary>
    public void ResetDetectionState()
    {
        Array.Clear(_state);
        Array.Clear(_context);
        // Any partial frame still buffered is discarded. The next frame is built only from new
        // samples.
        _frameBufferPos = 0;
        _wasSpeech = false;
        _maxProbability = 0;
        _smoothedProbability = 0;
        _consecutiveSilenceFrames = 0;
    }

    /// <summary>
    /// Full reset to initial calibration state for a fresh session.
    /// This re-enables the recording-start calibration window and clears all detection state.
    /// Use this when a new behavioral session starts (not on secondary pipeline retry cycles).
    /// </summary>
    public void Reset()
    {
        Array.Clear(_state);
        Array.Clear(_context);
        _frameBufferPos = 0;
        _wasSpeech = false;
        _inferenceCount = 0;
        _maxProbability = 0;
        _smoothedProbability = 0;
        _consecutiveSilenceFrames = 0;
        _calibrationRmsValues.Clear();
        _calibrationMaxPeak = 0;
        _vadGain = 1.0f;
        _calibratedNoiseRms = 0;
        _calibrated = false; // Re-enable calibration for the next recording session
        _needsPostCalibrationAdaptation = false;
        _postAdaptFrameCount = 0;
        _postAdaptMaxPeak = 0;
        _debugCapture.Clear();
    }

    public void Dispose()
    {
        // The capture is flushed before the session is released.
        _debugCapture.FlushVadCapture(_vadFrameSize);
        _session?.Dispose();
        _runOptions.Dispose();
    }
}
