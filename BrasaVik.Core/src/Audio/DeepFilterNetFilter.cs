/*
 * Runs DeepFilterNet noise suppression on a live float stream at any device rate. The native model
 * only accepts fixed-size frames at 48 kHz, so each call works in stages. Incoming samples are
 * linearly upsampled to 48 kHz and collected until a full frame exists. Each frame is filtered
 * natively and optionally blended with its dry input, and the queued results are downsampled back
 * to the device rate. Each call returns exactly count samples, padding with zeros while the
 * pipeline is still filling. Initialize must run before ProcessInPlace, and Dispose releases the
 * native state.
 */
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// DeepFilterNet3 noise suppression filter.
/// Uses a 3-stage pipeline: upsample to 48kHz, run DeepFilter,
/// then downsample to device rate. Processing uses buffers allocated at
/// initialization and grown only when needed.
/// </summary>
public sealed class DeepFilterNetFilter : IAudioFilter, IDisposable
{
    private const int DeepFilterSampleRate = 48000;

    private readonly IDeepFilterModelManager _modelManager;
    private readonly ILogger<DeepFilterNetFilter> _logger;

    /// <summary>
    /// This native handle is created by DeepFilterInterop.Create and must be released with
    /// DeepFilterInterop.Free; a zero value means no model is loaded.
    /// </summary>
    private nint _dfState;
    private int _frameLength;
    private float[] _inputFrame = Array.Empty<float>();
    private float[] _outputFrame = Array.Empty<float>();
    private float[] _inputAccum = Array.Empty<float>();
    private float[] _outputAccum = Array.Empty<float>();
    /// <summary>
    /// Fill counts (Pos) and consumed counts (Read) for the accumulators. Unread data always starts
    /// at Read, and both values drop back to zero once they meet.
    /// </summary>
    private int _inputAccumPos;
    private int _outputAccumPos;
    private int _outputAccumRead;

    private float[] _upsampleBuffer = Array.Empty<float>();
    private float[] _downsampleBuffer = Array.Empty<float>();
    private float[] _tempOutputBuffer = Array.Empty<float>();
    private float[] _deviceOutAccum = Array.Empty<float>();
    private int _deviceOutPos;
    private int _deviceOutRead;

    private int _deviceSampleRate;
    private bool _needsResample;
    private double _upsampleRatio;
    private double _downsampleRatio;
    private double _upsampleOffset;
    private double _downsampleOffset;

    /// <summary>
    /// Wet/dry mix used by MixDryIntoFrame: 1 means fully filtered and 0 means the dry input.
    /// </summary>
    public float Strength { get; set; } = 1.0f;

    public string Name => "DeepFilterNet";
    public bool IsEnabled { get; set; }

    public DeepFilterNetFilter(IDeepFilterModelManager modelManager, ILogger<DeepFilterNetFilter> logger)
    {
        _modelManager = modelManager;
        _logger = logger;
    }

    public void Initialize(int sampleRate)
    {
        // When the same rate is requested again, the loaded model is kept and only the queued
        // audio and counters are cleared. Initialize never sets IsEnabled to true; it only clears
        // it on failure, so the caller must enable the filter.
        if (_dfState != IntPtr.Zero && _deviceSampleRate == sampleRate)
        {
            ResetProcessingState();
            _logger.LogInformation("DeepFilterNet warm start (reusing loaded model)");
            return;
        }

        // A different rate changes every ratio and buffer size, so the old state is freed and the
        // model is loaded again.
        if (_dfState != IntPtr.Zero)
        {
            DeepFilterInterop.Free(_dfState);
            _dfState = IntPtr.Zero;
        }

        _deviceSampleRate = sampleRate;
        var modelPath = _modelManager.GetModelPath();

        if (modelPath is null)
        {
            _logger.LogWarning("DeepFilterNet model not downloaded. Filter disabled.");
            IsEnabled = false;
            return;
        }

        try
        {
            // An attenuation limit of 100 dB asks for maximum suppression, and a null log level
            // uses the library default. Only a missing native library is caught here; other
            // exceptions reach the caller.
            _dfState = DeepFilterInterop.Create(modelPath, 100f, null);
        }
        catch (DllNotFoundException ex)
        {
            _logger.LogWarning(ex, "DeepFilterNet native library not found. Filter disabled.");
            IsEnabled = false;
            return;
        }

        if (_dfState == IntPtr.Zero)
        {
            _logger.LogError("DeepFilterNet df_create returned null. Filter disabled.");
            IsEnabled = false;
            return;
        }

        // The frame length comes from the model, and both frame buffers must hold exactly this
        // many floats for ProcessFrame.
        _frameLength = (int)DeepFilterInterop.GetFrameLength(_dfState);
        _inputFrame = new float[_frameLength];
        _outputFrame = new float[_frameLength];

        // The ratio is the step through the source per output sample. At 16 kHz, upsampling steps
        // by 1/3 of an input sample and downsampling steps by 3 model samples.
        _needsResample = sampleRate != DeepFilterSampleRate;
        _upsampleRatio = (double)sampleRate / DeepFilterSampleRate;
        _downsampleRatio = (double)DeepFilterSampleRate / sampleRate;
        _upsampleOffset = 0.0;
        _downsampleOffset = 0.0;

        // This is one tenth of a second of device audio, used only to size the initial buffers.
        var outputSamplesPerDevice = sampleRate / 10;

        // At 16 kHz this is 1600 / (1/3), about 4800 model-rate samples, plus one frame and one
        // spare slot.
        var accumCapacity = (int)(outputSamplesPerDevice / _upsampleRatio) + _frameLength + 1;
        _inputAccum = new float[accumCapacity];
        _inputAccumPos = 0;
        _outputAccum = new float[accumCapacity];
        _outputAccumPos = 0;
        _outputAccumRead = 0;

        // These buffers are only starting sizes; EnsureCapacity grows them if a call delivers more
        // audio.
        if (_needsResample)
        {
            _upsampleBuffer = new float[accumCapacity * 2];
            _downsampleBuffer = new float[outputSamplesPerDevice * 3];
            _tempOutputBuffer = new float[accumCapacity * 2];
            _deviceOutAccum = new float[outputSamplesPerDevice * 4];
            _deviceOutPos = 0;
            _deviceOutRead = 0;
        }

        _logger.LogInformation(
            "DeepFilterNet initialized: frameLength={FrameLength}, deviceRate={DeviceRate}Hz, needsResample={NeedsResample}",
            _frameLength, sampleRate, _needsResample);
    }

    public void ProcessInPlace(float[] samples, int count)
    {
        if (!IsEnabled || _dfState == IntPtr.Zero) return;

        if (!_needsResample)
        {
            ProcessDirect(samples, count);
        }
        else
        {
            // The +2 covers the ceiling rounding and the carried fractional offset in Resample,
            // which caps its output at the buffer length.
            var estimatedUpsampled = (int)(count / _upsampleRatio) + 2;
            EnsureCapacity(ref _upsampleBuffer, estimatedUpsampled);

            var upsampledCount = Resample(samples, count, _upsampleBuffer, _upsampleRatio, ref _upsampleOffset);
            EnsureCapacity(ref _inputAccum, _inputAccumPos + upsampledCount);
            Array.Copy(_upsampleBuffer, 0, _inputAccum, _inputAccumPos, upsampledCount);
            _inputAccumPos += upsampledCount;

            // Whole frames are consumed from the front and the leftover tail is shifted down, so
            // the next frame always starts at index 0.
            while (_inputAccumPos >= _frameLength)
            {
                Array.Copy(_inputAccum, 0, _inputFrame, 0, _frameLength);
                DeepFilterInterop.ProcessFrame(_dfState, _inputFrame, _outputFrame);
                MixDryIntoFrame();

                EnsureCapacity(ref _outputAccum, _outputAccumPos + _frameLength);
                Array.Copy(_outputFrame, 0, _outputAccum, _outputAccumPos, _frameLength);
                _outputAccumPos += _frameLength;

                var remaining = _inputAccumPos - _frameLength;
                if (remaining > 0)
                    Array.Copy(_inputAccum, _frameLength, _inputAccum, 0, remaining);
                _inputAccumPos = remaining;
            }

            // All filtered samples not yet converted are downsampled together, and
            // _downsampleOffset keeps the interpolation continuous across calls.
            var availableOutUpsampled = _outputAccumPos - _outputAccumRead;
            if (availableOutUpsampled > 0)
            {
                EnsureCapacity(ref _tempOutputBuffer, availableOutUpsampled);
                Array.Copy(_outputAccum, _outputAccumRead, _tempOutputBuffer, 0, availableOutUpsampled);

                var estimatedDevice = (int)(availableOutUpsampled / _downsampleRatio) + 2;
                EnsureCapacity(ref _downsampleBuffer, estimatedDevice);
                var backToDeviceCount = Resample(_tempOutputBuffer, availableOutUpsampled,
                    _downsampleBuffer, _downsampleRatio, ref _downsampleOffset);

                _outputAccumRead += availableOutUpsampled;
                // Once everything has been read, both counters rewind to zero so the accumulator
                // does not keep growing.
                if (_outputAccumRead >= _outputAccumPos)
                {
                    _outputAccumPos = 0;
                    _outputAccumRead = 0;
                }

                if (backToDeviceCount > 0)
                {
                    EnsureCapacity(ref _deviceOutAccum, _deviceOutPos + backToDeviceCount);
                    Array.Copy(_downsampleBuffer, 0, _deviceOutAccum, _deviceOutPos, backToDeviceCount);
                    _deviceOutPos += backToDeviceCount;
                }
            }

            // At most count samples are handed back; any surplus waits in _deviceOutAccum for the
            // next call.
            var toCopy = Math.Min(count, _deviceOutPos - _deviceOutRead);
            if (toCopy > 0)
            {
                Array.Copy(_deviceOutAccum, _deviceOutRead, samples, 0, toCopy);
                _deviceOutRead += toCopy;
                if (_deviceOutRead >= _deviceOutPos)
                {
                    _deviceOutPos = 0;
                    _deviceOutRead = 0;
                }
            }
            // Before the first frame completes there is nothing to return, so the tail is
            // silenced, which adds a startup delay.
            for (int i = toCopy; i < count; i++)
                samples[i] = 0;
        }

    }

    /// <summary>
    /// Below full strength the untouched input frame is blended into the filtered frame, so both
    /// share the same buffering delay.
    /// </summary>
    private void MixDryIntoFrame()
    {
        var s = Strength;
        // At full strength the frame is passed through unchanged. For example, at 0.75 each sample
        // becomes 0.75 × filtered + 0.25 × dry.
        if (s >= 0.999f) return;
        var invS = 1.0f - s;
        for (int i = 0; i < _frameLength; i++)
            _outputFrame[i] = _outputFrame[i] * s + _inputFrame[i] * invS;
    }

    public void Reset()
    {
        ResetProcessingState();
    }

    /// <summary>
    /// This keeps the native state and the allocated buffers. It discards queued audio, clears the
    /// resampler phase and resets the error streak.
    /// </summary>
    private void ResetProcessingState()
    {
        _inputAccumPos = 0;
        _outputAccumPos = 0;
        _outputAccumRead = 0;
        _deviceOutPos = 0;
        _deviceOutRead = 0;
        _upsampleOffset = 0;
        _downsampleOffset = 0;
        _consecutiveErrors = 0;
    }

    public void Dispose()
    {
        // Zeroing the handle after Free stops a second Dispose or a later Initialize from freeing
        // it again.
        if (_dfState != IntPtr.Zero)
        {
            DeepFilterInterop.Free(_dfState);
            _dfState = IntPtr.Zero;
        }
    }

    /// <summary>
    /// -100 is the value ProcessFrame returns on error, per its binding.
    /// </summary>
    private const float ErrorSentinel = -100f;
    private const int MaxConsecutiveErrors = 5;
    private int _consecutiveErrors;

    /// <summary>
    /// Process samples when no resampling is needed (device rate == 48kHz).
    /// Direct accumulator-based approach using instance fields.
    /// Returns equal-length output via proper accumulation.
    /// </summary>
    private void ProcessDirect(float[] samples, int count)
    {
        EnsureCapacity(ref _inputAccum, _inputAccumPos + count);
        Array.Copy(samples, 0, _inputAccum, _inputAccumPos, count);
        _inputAccumPos += count;

        while (_inputAccumPos >= _frameLength)
        {
            Array.Copy(_inputAccum, 0, _inputFrame, 0, _frameLength);
            float snr = DeepFilterInterop.ProcessFrame(_dfState, _inputFrame, _outputFrame);
            // A failed frame still gets mixed and queued. After five failures in a row the filter
            // disables itself and returns at once, leaving this call's samples as they came in.
            if (snr <= ErrorSentinel)
            {
                _consecutiveErrors++;
                _logger.LogWarning("DeepFilterNet inference error (consecutive={Errors})", _consecutiveErrors);
                if (_consecutiveErrors >= MaxConsecutiveErrors)
                {
                    _logger.LogError("DeepFilterNet disabled after {Max} consecutive errors", MaxConsecutiveErrors);
                    IsEnabled = false;
                    return;
                }
            }
            else
                _consecutiveErrors = 0;
            MixDryIntoFrame();

            EnsureCapacity(ref _outputAccum, _outputAccumPos + _frameLength);
            Array.Copy(_outputFrame, 0, _outputAccum, _outputAccumPos, _frameLength);
            _outputAccumPos += _frameLength;

            var remaining = _inputAccumPos - _frameLength;
            if (remaining > 0)
                Array.Copy(_inputAccum, _frameLength, _inputAccum, 0, remaining);
            _inputAccumPos = remaining;
        }

        // With no resampling the queued output is already at device rate and is copied straight
        // back.
        var outAvailable = _outputAccumPos - _outputAccumRead;
        var copyCount = Math.Min(count, outAvailable);
        if (copyCount > 0)
        {
            Array.Copy(_outputAccum, _outputAccumRead, samples, 0, copyCount);
            _outputAccumRead += copyCount;
            if (_outputAccumRead >= _outputAccumPos)
            {
                _outputAccumPos = 0;
                _outputAccumRead = 0;
            }
        }
        for (int i = copyCount; i < count; i++)
            samples[i] = 0;
    }

    private void ProcessAccumulated(float[] input, int inputCount, float[] output)
    {
        EnsureCapacity(ref _inputAccum, _inputAccumPos + inputCount);
        Array.Copy(input, 0, _inputAccum, _inputAccumPos, inputCount);
        _inputAccumPos += inputCount;

        while (_inputAccumPos >= _frameLength)
        {
            Array.Copy(_inputAccum, 0, _inputFrame, 0, _frameLength);
            DeepFilterInterop.ProcessFrame(_dfState, _inputFrame, _outputFrame);

            EnsureCapacity(ref _outputAccum, _outputAccumPos + _frameLength);
            Array.Copy(_outputFrame, 0, _outputAccum, _outputAccumPos, _frameLength);
            _outputAccumPos += _frameLength;

            var remaining = _inputAccumPos - _frameLength;
            if (remaining > 0)
                Array.Copy(_inputAccum, _frameLength, _inputAccum, 0, remaining);
            _inputAccumPos = remaining;
        }

        var availableOut = _outputAccumPos - _outputAccumRead;
        var toCopy = Math.Min(inputCount, availableOut);
        if (toCopy > 0)
        {
            Array.Copy(_outputAccum, _outputAccumRead, output, 0, toCopy);
            _outputAccumRead += toCopy;
            if (_outputAccumRead >= _outputAccumPos)
            {
                _outputAccumPos = 0;
                _outputAccumRead = 0;
            }
        }
        for (int i = toCopy; i < inputCount; i++)
            output[i] = 0;
    }

    /// <summary>
    /// Linear interpolation resampling. The fractional source position is
    /// carried over between calls through <paramref name="offset"/>.
    /// </summary>
    private static int Resample(float[] input, int inputLength, float[] output, double ratio, ref double offset)
    {
        // For example, with offset 0.5, ratio 3 and 10 input samples, the output count is ceil(9.5
        // / 3) = 4. The read positions are 0.5, 3.5, 6.5 and 9.5, and the next offset is 12.5 − 10
        // = 2.5.
        if (inputLength == 0) return 0;
        // offset is the fractional start position carried over from the last call; every position
        // before the end of the input is produced, so it stays between 0 and ratio.
        var outputCount = (int)Math.Ceiling((inputLength - offset) / ratio);
        if (outputCount <= 0) return 0;
        if (outputCount > output.Length)
            outputCount = output.Length;

        double srcPos = offset;
        for (int i = 0; i < outputCount; i++)
        {
            // The integer part selects the left neighbour and the fraction weights the right one,
            // so a position of 3.25 gives 0.75 × input[3] + 0.25 × input[4].
            int i0 = (int)srcPos;
            float frac = (float)(srcPos - i0);

            // The last position has no right neighbour inside this block, so it repeats the final
            // sample instead of reading past the end.
            if (i0 + 1 < inputLength)
                output[i] = input[i0] * (1 - frac) + input[i0 + 1] * frac;
            else if (i0 < inputLength)
                output[i] = input[i0];
            else
                output[i] = 0;

            srcPos += ratio;
        }

        // Subtracting the input length rebases the next position onto the start of the next block.
        offset = srcPos - inputLength;
        return outputCount;
    }

    /// <summary>
    /// The buffer grows to twice its length or to the required size, whichever is larger, and its
    /// existing contents are kept. For example, length 100 with 150 required becomes 200.
    /// </summary>
    private static void EnsureCapacity(ref float[] buffer, int requiredCapacity)
    {
        if (buffer.Length < requiredCapacity)
        {
            var newBuffer = new float[Math.Max(buffer.Length * 2, requiredCapacity)];
            Array.Copy(buffer, newBuffer, buffer.Length);
            buffer = newBuffer;
        }
    }
}
