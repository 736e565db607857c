using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Events;
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using Stream = PortAudioSharp.Stream;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Microphone capture over PortAudio: opens the resolved input at its native rate, downmixes and
/// resamples to 16 kHz mono, runs the filter pipeline, and hands PCM16 blocks and RMS levels to the
/// capture service. The stream is reopened after a wake, when a device change leaves it dead, and
/// when no audio has arrived for <see cref="StallTimeout"/> (after asking the platform to reset the device).
/// </summary>
public sealed class PortAudioCaptureDriver : IAudioCaptureDriver
{
    private const int TargetSampleRate = 16000;
    /// <summary>
    /// The timer ticks every second, so a stall is acted on 3 to 4 s after the last callback.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(3);

    private readonly ILogger<PortAudioCaptureDriver> _logger;
    private readonly IAudioFilterPipeline? _filters;
    private readonly ISleepWakeNotifier? _sleepWakeNotifier;
    private readonly IAudioDeviceResetter? _resetter;
    private readonly IAudioDeviceChangeNotifier? _deviceChangeNotifier;
    private readonly MicrophoneReadinessChecker? _readinessChecker;
    /// <summary>
    /// Serializes start, stop and reopen attempts.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Timer _stallTimer;

    private Stream? _stream;
    private string? _deviceId;
    private string? _deviceName;
    private Action<ReadOnlyMemory<byte>, TimeSpan>? _onData;
    private Action<float>? _onLevel;
    private volatile bool _isCapturing;
    private volatile bool _isStarting;
    private bool _disposed;

    // Callback state, touched only by the PortAudio thread while a stream is open.
    private int _channels;
    private double _ratio;
    private double _offset;
    private long _samplesDelivered;
    /// <summary>
    /// Written by the PortAudio thread and read by the timer, hence the Interlocked access to this
    /// 64-bit value.
    /// </summary>
    private long _lastCallbackTicks;

    public PortAudioCaptureDriver(
        ILogger<PortAudioCaptureDriver> logger,
        IAudioFilterPipeline? filterPipeline = null,
        ISleepWakeNotifier? sleepWakeNotifier = null,
        IAudioDeviceResetter? audioDeviceResetter = null,
        IAudioDeviceChangeNotifier? audioDeviceChangeNotifier = null,
        MicrophoneReadinessChecker? readinessChecker = null)
    {
        _logger = logger;
        _filters = filterPipeline;
        _sleepWakeNotifier = sleepWakeNotifier;
        _resetter = audioDeviceResetter;
        _deviceChangeNotifier = audioDeviceChangeNotifier;
        _readinessChecker = readinessChecker;
        if (_sleepWakeNotifier != null) _sleepWakeNotifier.SystemWoke += OnSystemWoke;
        if (_deviceChangeNotifier != null) _deviceChangeNotifier.DevicesChanged += OnDevicesChanged;
        // Runs for the driver's whole lifetime; CheckStall returns at once when nothing is
        // capturing.
        _stallTimer = new Timer(_ => CheckStall(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public bool IsCapturing => _isCapturing;
    public bool IsStarting => _isStarting;

    public async Task StartAsync(string? deviceId, Action<ReadOnlyMemory<byte>, TimeSpan> onData, Action<float> onLevel, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_isCapturing) throw new InvalidOperationException("Audio capture is already in progress.");
            _isStarting = true;
            (_deviceId, _onData, _onLevel, _samplesDelivered) = (deviceId, onData, onLevel, 0);
            await Task.Run(() => Open(), cancellationToken).ConfigureAwait(false);
            // An abort is queued behind _gate, so a start cancelled during Open must release the
            // stream itself.
            if (cancellationToken.IsCancellationRequested)
            {
                Release();
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Set only after Open succeeded, so a throw leaves IsCapturing false.
            _isCapturing = true;
        }
        finally
        {
            _isStarting = false;
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _isCapturing = false;
            // Cleared first, so stall checks and restarts bail out while the stream closes.
            await Task.Run(Release).ConfigureAwait(false);
            // Reset so the next capture starts without filter state left from this one.
            _filters?.Reset();
        }
        finally
        {
            _gate.Release();
        }
    }

    // An abort waits for a start still opening the device; that start sees its cancelled token
    // and closes the stream itself.
    public Task AbortAsync() => StopAsync();

    private void Open()
    {
        lock (PortAudioLock.Instance)
        {
            try { PortAudio.Initialize(); }
            catch { /* already initialized by another PortAudio user */ }

            // An explicit device id is tried first; if it doesn't resolve, the usable default
            // input is used.
            var index = string.IsNullOrEmpty(_deviceId) ? -1 : AudioDeviceNaming.ResolveInputDeviceIndex(_deviceId, _logger);
            if (index < 0) index = AudioDeviceNaming.ResolveUsableDefaultInputDeviceIndex(_logger);
            if (index < 0 || !AudioDeviceNaming.TryGetDeviceInfo(index, out var info))
            {
                // Balances the Initialize above before throwing.
                try { PortAudio.Terminate(); } catch { }
                throw new NoAudioInputDeviceException();
            }

            _deviceName = info.name;
            _readinessChecker?.CheckBeforeCapture(info.name, AudioInputUnavailableSource.Dictation);

            // Falls back to 48 kHz when the device reports no rate.
            var rate = info.defaultSampleRate > 0 ? (int)info.defaultSampleRate : 48000;
            // Mono only handles 1 or 2 channels; wider devices are opened as stereo.
            _channels = Math.Clamp(info.maxInputChannels, 1, 2);
            // For example, 48000 / 16000 = 3, so one output sample is produced per three input
            // frames.
            _ratio = rate / (double)TargetSampleRate;
            _offset = 0;
            _filters?.Initialize(TargetSampleRate);

            var inputParams = new StreamParameters
            {
                device = index,
                channelCount = _channels,
                sampleFormat = SampleFormat.Float32,
                suggestedLatency = info.defaultLowInputLatency,
                hostApiSpecificStreamInfo = IntPtr.Zero,
            };
            Stream? stream = null;
            try
            {
                stream = new Stream(inParams: inputParams, outParams: null, sampleRate: rate,
                    framesPerBuffer: (uint)(rate / 10), streamFlags: StreamFlags.NoFlag,
                    callback: OnAudioCallback, userData: IntPtr.Zero);
                // Stamped before Start so the stall timer does not see an old stream's tick and
                // restart at once.
                Interlocked.Exchange(ref _lastCallbackTicks, DateTime.UtcNow.Ticks);
                stream.Start();
            }
            catch
            {
                try { stream?.Dispose(); } catch { }
                try { PortAudio.Terminate(); } catch { }
                throw;
            }
            // Published only once Start has succeeded.
            _stream = stream;
            PortAudioInterop.RegisterOpenStream();
            _logger.LogInformation("Capture stream open on [{Index}] {Device} at {Rate} Hz, {Channels} ch", index, info.name, rate, _channels);
        }
    }

    private void Release()
    {
        // The Exchange lets only one caller among stop, reopen and Dispose close the stream.
        var stream = Interlocked.Exchange(ref _stream, null);
        if (stream is null) return;
        // After 2 s the close goes ahead without the lock, which is exited only if it was taken.
        var taken = Monitor.TryEnter(PortAudioLock.Instance, TimeSpan.FromSeconds(2));
        try
        {
            try { stream.Stop(); } catch (Exception ex) { _logger.LogDebug(ex, "Capture stream stop failed"); }
            try { stream.Dispose(); } catch (Exception ex) { _logger.LogDebug(ex, "Capture stream close failed"); }
            try { PortAudio.Terminate(); } catch { }
        }
        finally
        {
            if (taken) Monitor.Exit(PortAudioLock.Instance);
            PortAudioInterop.UnregisterOpenStream();
        }
    }

    private StreamCallbackResult OnAudioCallback(IntPtr input, IntPtr output, uint frameCount,
        ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, IntPtr userData)
    {
        // Empty callbacks are skipped without refreshing the stall stamp.
        if (input == IntPtr.Zero || frameCount == 0) return StreamCallbackResult.Continue;
        // Any non-empty callback counts as proof the stream is alive, even one that later fails.
        Interlocked.Exchange(ref _lastCallbackTicks, DateTime.UtcNow.Ticks);
        try
        {
            var frames = (int)frameCount;
            var raw = new float[frames * _channels];
            System.Runtime.InteropServices.Marshal.Copy(input, raw, 0, raw.Length);

            // Linear interpolation from the native rate to 16 kHz; the fractional read position
            // carries over to the next block so the output spacing stays even.
            var output16 = new float[(int)((frames - _offset) / _ratio) + 2];
            var count = 0;
            for (; _offset < frames; _offset += _ratio)
            {
                var i = (int)_offset;
                var frac = (float)(_offset - i);
                var left = Mono(raw, i);
                // The last frame has no successor in this block, so it is held flat.
                var right = i + 1 < frames ? Mono(raw, i + 1) : left;
                output16[count++] = left + (right - left) * frac;
            }
            // Makes the offset relative to the next block. For example, at ratio 3 and 4800 frames
            // the loop stops at 4800 and the offset becomes 0.
            _offset -= frames;
            if (count == 0) return StreamCallbackResult.Continue;

            _filters?.ProcessInPlace(output16, count);

            var pcm = new byte[count * 2];
            double sumSquares = 0;
            for (var i = 0; i < count; i++)
            {
                // Clamped so filter overshoot cannot wrap the short; the RMS is taken from the
                // clamped values too.
                var s = Math.Clamp(output16[i], -1f, 1f);
                sumSquares += s * s;
                var v = (short)(s * 32767f);
                // Little-endian PCM16.
                pcm[i * 2] = (byte)v;
                pcm[i * 2 + 1] = (byte)(v >> 8);
            }

            // Derived from delivered samples, not the wall clock, so timestamps have no gaps;
            // 16000 samples equal 1 s.
            var timestamp = TimeSpan.FromSeconds(_samplesDelivered / (double)TargetSampleRate);
            _samplesDelivered += count;
            _onData?.Invoke(pcm, timestamp);
            _onLevel?.Invoke((float)Math.Sqrt(sumSquares / count));
        }
        catch (Exception ex)
        {
            // An exception must not escape into the native callback; the stream keeps running.
            _logger.LogDebug(ex, "Capture callback failed");
        }
        return StreamCallbackResult.Continue;
    }

    private float Mono(float[] raw, int frame) =>
        _channels == 1 ? raw[frame] : (raw[frame * 2] + raw[frame * 2 + 1]) / 2f;

    private void OnSystemWoke(object? sender, EventArgs e) => _ = RestartAsync("system woke", resetDevice: false);

    private void OnDevicesChanged(object? sender, EventArgs e)
    {
        var stream = _stream;
        // Only a stream that is no longer active is reopened; a device change that leaves it
        // running is ignored.
        if (stream != null && !SafeIsActive(stream)) _ = RestartAsync("input device changed", resetDevice: false);
    }

    private void CheckStall()
    {
        if (!_isCapturing || _stream is null) return;
        if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastCallbackTicks) > StallTimeout.Ticks)
            _ = RestartAsync("no audio for " + StallTimeout.TotalSeconds + " s", resetDevice: true);
    }

    private static bool SafeIsActive(Stream stream)
    {
        try { return stream.IsActive; }
        catch { return false; }
    }

    private async Task RestartAsync(string reason, bool resetDevice)
    {
        // WaitAsync(0) skips the reopen instead of queueing when a start, stop or other reopen
        // holds the gate.
        if (!_isCapturing || !await _gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // Checked again under the gate, because a stop or Dispose may have run meanwhile.
            if (!_isCapturing || _disposed) return;
            _logger.LogWarning("Reopening capture stream: {Reason}", reason);
            await Task.Run(Release).ConfigureAwait(false);
            // The reset runs while no stream holds the device.
            if (resetDevice && _deviceName != null) _resetter?.TryResetDevice(_deviceName);
            await Task.Run(Open).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The stream stays closed; the next stall check does not fire without a stream, so the
            // capture service's own stop/start is what recovers from here.
            _logger.LogError(ex, "Reopening capture stream failed");
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer and handlers go first, so no new reopen is scheduled from them while the
        // stream is released.
        _stallTimer.Dispose();
        if (_sleepWakeNotifier != null) _sleepWakeNotifier.SystemWoke -= OnSystemWoke;
        if (_deviceChangeNotifier != null) _deviceChangeNotifier.DevicesChanged -= OnDevicesChanged;
        _isCapturing = false;
        Release();
    }
}
