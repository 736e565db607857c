using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Core.Audio;
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using Stream = PortAudioSharp.Stream;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Wake-word audio capture via PortAudio, running the SAME proven path the live
/// STT/AEC capture uses (<see cref="PortAudioAudioCaptureService"/>): native device rate,
/// linear resample → 16 kHz, no AGC/filters, latency retries (low → high → high+0).
///
/// This deliberately bypasses NAudio/WaveIn. Live hardware testing showed WaveIn's
/// callback fails to open on some devices (e.g. RDP remote headsets) with
/// MMSYSERR_BADDEVICEID (2) and never classifies the mic as a hard failure, so the
/// watchdog thrash-looped forever at ~1/min. The production STT capture uses PortAudio
/// and works first try on the same hardware, so wake word must use the same code path.
/// </summary>
public sealed class WakeWordAudioCapture : IDisposable
{
    private const int TargetSampleRate = 16000;
    // Fallback buffer size when the requested frames-per-buffer is 0.
    private const int FallbackFramesPerBuffer = 4096;
    private readonly ILogger? _logger;
    private readonly Action? _refreshDeviceCache;
    private Stream? _stream;
    private int _disposed;
    /// <summary>Consecutive error-flagged callbacks with no frames — drives the circuit-breaker.</summary>
    private int _consecutiveErrorCallbacks;
    /// <summary>
    /// Non-zero if an exception was thrown in the PortAudio callback since the last drain.
    /// Read by <see cref="DrainCallbackError"/> so the watchdog can classify the next recovery as
    /// transient instead of a dead mic. Incremented from the real-time thread; atomically read+cleared
    /// in <see cref="DrainCallbackError"/>.
    /// </summary>
    private int _callbackExceptionCount;
    /// <summary>
    /// Message of the most recent exception thrown in the PortAudio callback (for diagnostics).
    /// Written from the RT thread; read by <see cref="DrainCallbackError"/>.
    /// </summary>
    private volatile string? _lastCallbackExceptionMessage;
    /// <summary>
    /// Latest raw stream status flags OR'd together since the last drain, and how many errored
    /// callbacks reported them. Low 32 bits = the OR'd <see cref="StreamCallbackFlags"/> value; high
    /// 32 bits = the callback count. Lets us tell a real ALSA underflow apart from our own
    /// InputOverflow diagnostics when a deaf+hot mic kills the stream well under 50 callbacks.
    /// </summary>
    private long _callbackStatus;
    /// <summary>
    /// Casting flags through uint keeps a negative value from sign-extending into the count half.
    /// Example: count 3 with flags 0x2 packs to 0x0000000300000002.
    /// </summary>
    private static long PackStatus(int count, int flags) => ((long)count << 32) | (uint)flags;
    private int _nativeSampleRate;
    private int _deviceChannelCount;
    private double _resampleRatio;
    private double _resampleOffset;
    private float[]? _nativeSampleBuffer;
    private float[]? _interleavedBuffer;
    private float[]? _resampleOutputBuffer;
    private byte[]? _pcmOutputBuffer;

    /// <summary>Software input gain multiplier. Recomputed from the desired dB level in PortAudioWakeWordService.</summary>
    public float InputGain { get; set; } = 1f;

    public WakeWordAudioCapture(ILogger? logger = null, Action? refreshDeviceCache = null)
    {
        _logger = logger;
        _refreshDeviceCache = refreshDeviceCache;
    }

    public event EventHandler<ReadOnlyMemory<byte>>? AudioDataAvailable;

    /// <summary>
    /// Canonical endpoint identity key for the device this stream actually opened (set on success in
    /// <see cref="OpenStreamForDevice"/>; null until start). Used by the watchdog to compare against
    /// the configured desired device instead of the raw (index-prefixed) <see cref="PortAudioSharp.DeviceInfo.name"/>.
    /// </summary>
    public string? ResolvedDeviceKey { get; private set; }

    public async Task StartAsync(string deviceId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        // Wait for any in-flight PortAudio teardown (Stop/Dispose/Terminate) from the
        // previous capture to finish its SEH-protected section before we Initialize
        // (which internally calls AcquireLock). See PortAudioLock.PendingTeardown.
        var pending = PortAudioLock.PendingTeardown;
        if (pending is not null && !pending.IsCompleted)
        {
            // The delay honours cancellation; a cancelled wait lands in the branch below and
            // throws there.
            var timeout = Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            var completed = await Task.WhenAny(pending, timeout).ConfigureAwait(false);
            if (completed != pending)
            {
                // Stale/hung handle — clear it so it can't wedge the next restart,
                // and let Initialize proceed (best effort).
                System.Threading.Interlocked.CompareExchange(
                    ref PortAudioLock.PendingTeardown, null, pending);
                cancellationToken.ThrowIfCancellationRequested();
                _logger?.LogWarning("Wake word: pending PortAudio teardown did not complete within 2s; proceeding anyway");
            }
        }

        lock (PortAudioLock.Instance)
        {
            // Use a throwaway PortAudio cycle (like PortAudioDeviceEnumerator.ListInputDevices) to pick up
            // any device that appeared since the app started (PortAudio caches device enumeration).
            try { PortAudio.Initialize(); }
            catch { /* already initialized by another path — fine */ }

            var deviceIndex = ResolveDevice(deviceId);
            OpenStreamForDevice(deviceIndex, deviceId);
        }
    }

    private void OpenStreamForDevice(int deviceIndex, string deviceId, bool allowReinitRetry = true)
    {
        if (deviceIndex < 0)
        {
            // No input device in the PortAudio cached enumeration. If this is the first attempt,
            // try one Pa_Terminate + Pa_Initialize cycle: the device may have appeared since the app
            // started (PortAudio caches device enumeration per live session until a full cycle).
            if (allowReinitRetry && _refreshDeviceCache is not null)
            {
                _logger?.LogWarning("Wake word: no input device in PortAudio cache — refreshing device cache and retrying");
                _refreshDeviceCache();
                OpenStreamForDevice(ResolveDevice(deviceId), deviceId, allowReinitRetry: false);
                return;
            }
            // Throw a distinct, unrecoverable-by-retry exception so the watchdog can see this as
            // fatal instead of mistaking it for a transient open failure and re-trying every interval.
            throw new NoAudioInputDeviceException(
                "Wake word: no input device available (PortAudio reported no default input device)");
        }

        if (!AudioDeviceNaming.TryGetDeviceInfo(deviceIndex, out var deviceInfo))
            throw new NoAudioInputDeviceException(
                $"Wake word: failed to get device info for resolved device index {deviceIndex}");

        var nativeSampleRate = (int)deviceInfo.defaultSampleRate;
        // Some devices report a default rate of 0. Here 48000 is assumed rather than opening at 0
        // Hz.
        if (nativeSampleRate <= 0) nativeSampleRate = 48000;
        // Clamped to 1..2 channels. A device reporting 0 input channels still gets mono, and wider
        // devices are opened as stereo.
        var channelCount = Math.Max(1, Math.Min(deviceInfo.maxInputChannels, 2));
        // One tenth of the native rate is a 100 ms block. Example: 48000 Hz gives 4800 frames.
        var framesPerBuffer = (uint)(nativeSampleRate / 10); // 100ms

        _logger?.LogInformation(
            "Wake word audio: opening {Device} at {Rate}Hz, {Ch}ch (direct PortAudio, resample→16kHz, no filters)",
            deviceInfo.name, nativeSampleRate, channelCount);

        // Low-latency first: high-latency tries probe much higher channel counts (64ch) that
        // Pipewire's conversion can't handle and the stream hangs — not recoverable by PA_Terminate.
        var attempts = new[]
        {
            (latency: deviceInfo.defaultLowInputLatency,  frames: framesPerBuffer,    desc: "low-latency"),
            (latency: deviceInfo.defaultHighInputLatency, frames: framesPerBuffer,    desc: "high-latency"),
            (latency: deviceInfo.defaultHighInputLatency, frames: 0u,                 desc: "high-latency+driver-buffer"),
        };

        Exception? lastOpenError = null;
        foreach (var (latency, frames, desc) in attempts)
        {
            var inputParams = new StreamParameters
            {
                device = deviceIndex,
                channelCount = channelCount,
                sampleFormat = SampleFormat.Float32,
                suggestedLatency = latency,
                hostApiSpecificStreamInfo = IntPtr.Zero,
            };
            Stream? candidate = null;
            try
            {
                candidate = new Stream(
                    inParams: inputParams,
                    outParams: null,
                    sampleRate: nativeSampleRate,
                    framesPerBuffer: frames,
                    streamFlags: StreamFlags.NoFlag,
                    callback: OnAudioCallback,
                    userData: IntPtr.Zero);

                // Publish state BEFORE starting so the first callback sees the correct values.
                _nativeSampleRate = nativeSampleRate;
                _deviceChannelCount = channelCount;
                _resampleRatio = nativeSampleRate / (double)TargetSampleRate;
                _resampleOffset = 0;
                // framesPerBuffer is always nonzero here, since the driver-buffer attempt passes 0
                // only to the stream. The callback grows buffers if larger blocks arrive.
                var bufferSize = (int)(framesPerBuffer == 0 ? FallbackFramesPerBuffer : framesPerBuffer);
                _nativeSampleBuffer = new float[bufferSize];
                _interleavedBuffer = channelCount > 1 ? new float[bufferSize * channelCount] : null;
                // The plus 2 covers rounding and the carried offset. Example: 4800 / 3.0 + 2 =
                // 1602 samples and 3204 bytes.
                var maxResampledSamples = (int)(bufferSize / _resampleRatio) + 2;
                _resampleOutputBuffer = new float[maxResampledSamples];
                _pcmOutputBuffer = new byte[maxResampledSamples * 2];
                System.Threading.Volatile.Write(ref _consecutiveErrorCallbacks, 0);

                candidate.Start();
                // The stream is published only after Start succeeds, so ReleaseStream never stops
                // a stream that failed to start.
                _stream = candidate;
                // Paired with UnregisterOpenStream in ReleaseStream, which always runs once per
                // published stream.
                PortAudioInterop.RegisterOpenStream();
                ResolvedDeviceKey = AudioDeviceNaming.EndpointIdentityKey(deviceInfo.name);
                _logger?.LogInformation(
                    "Wake word PortAudio stream started ({Desc}) on '{Device}' (endpoint key: {Key})",
                    desc, deviceInfo.name, ResolvedDeviceKey);
                // A null error after the loop marks success. Failure paths below rely on it being
                // set by the last failed attempt.
                lastOpenError = null;
                break;
            }
            catch (PortAudioException paEx)
            {
                _logger?.LogDebug("Wake word Pa_OpenStream failed for {Device} ({Desc}): {Error}", deviceInfo.name, desc, paEx.Message);
                // A half-constructed stream is disposed so a failed attempt does not hold the
                // device during the next one.
                try { candidate?.Dispose(); } catch { /* ignore */ }
                lastOpenError = paEx;
            }
        }

        if (lastOpenError is null)
            return;

        // All attempts failed on this device. If this is the first attempt, the PortAudio device
        // cache may be stale (common when a device is unplugged and re-added, or when the cache
        // hasn't re-enumerated after an RDP/sound-server reconnect). Terminate + re-init once lets
        // PortAudio rebuild its device list, then we re-resolve and retry the open with fresh state.
        if (allowReinitRetry && _refreshDeviceCache is not null)
        {
            _logger?.LogInformation(
                "Wake word: open failed for '{Device}' — refreshing PortAudio device cache and retrying",
                deviceInfo.name);
            _refreshDeviceCache();
            var refreshedIndex = ResolveDevice(deviceId);
            // The retry runs with allowReinitRetry false, so the cache is refreshed at most once
            // per StartAsync. Later failures go to the default-device fallback or throw.
            OpenStreamForDevice(refreshedIndex, deviceId, allowReinitRetry: false);
            return;
        }

        // All attempts failed even after a cache refresh. Before committing to a hard fallback loop,
        // probe the default input to distinguish "this named device is gone/broken" from "PortAudio
        // has no usable input at all" (e.g. stale index pointing at a monitor/dup device that exists
        // but can't be opened — common post-RDP and on DIY PulseAudio).
        var defaultIndex = AudioDeviceNaming.ResolveUsableDefaultInputDeviceIndex(_logger);
        if (defaultIndex < 0)
        {
            // Nothing else to fall back to — the named device failed and there is no usable default.
            // Throw the no-input-device exception so the watchdog backs off instead of
            // mistaking this for a transient open failure.
            _logger?.LogDebug(lastOpenError, "Wake word: last open error for '{Device}' before falling back to no-input-device", deviceInfo.name);
            throw new NoAudioInputDeviceException(
                $"Wake word: all open attempts failed for '{deviceInfo.name}' and no usable default input device is available");
        }
        // Stops endless recursion: falling back to the same index would repeat the same failing
        // attempts.
        if (defaultIndex == deviceIndex)
        {
            // The named device we're trying IS the default — no further fallback is possible.
            throw new InvalidOperationException(
                $"Wake word: all open attempts failed for '{deviceInfo.name}' (IS the default device; no further fallback available)",
                lastOpenError);
        }

        _logger?.LogInformation(
            "Wake word audio: all attempts failed for '{Named}' — retrying with default device",
            deviceInfo.name);
        // The default device is tried without a further refresh. If it fails too,
        // ResolveUsableDefaultInputDeviceIndex returns the same index and the check above throws.
        OpenStreamForDevice(defaultIndex, deviceId, allowReinitRetry: false);
    }

    public Task StopAsync()
    {
        // Once disposed, the stream has already been released by Dispose.
        if (Volatile.Read(ref _disposed) != 0)
            return Task.CompletedTask;
        ReleaseStream();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Only the first Dispose call proceeds. Later calls, and a StopAsync after dispose, do
        // nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        ReleaseStream();
        GC.SuppressFinalize(this);
    }

    private void ReleaseStream()
    {
        // The exchange makes release idempotent: concurrent Stop and Dispose calls tear down the
        // stream only once.
        var s = Interlocked.Exchange(ref _stream, null);
        if (s is null) return;

        // Clear the cached endpoint key synchronously so the watchdog sees "no open descriptor" the
        // instant a reconnect is against this just-stopped device (not one poll later).
        ResolvedDeviceKey = null;

        // Hold the lock across the whole stop→dispose→terminate SEQUENCE so no OTHER
        // service can Pa_Terminate (or otherwise cycle PortAudio) while this stream
        // is closing. Taking the lock only around the close and releasing it before
        // Pa_Terminate left a TOCTOU window where another service's close slipped in
        // and Pa_Terminate then invalidated this in-flight close — the documented
        // native SIGSEGV. Bounded so a stuck holder can never wedge all PortAudio work.
        bool taken = System.Threading.Monitor.TryEnter(PortAudioLock.Instance, TimeSpan.FromSeconds(2));
        try
        {
            try { s.Stop(); }
            catch { _logger?.LogDebug("Wake word stream stop skipped (device changed)"); }
            try { GC.SuppressFinalize(s); s.Dispose(); _logger?.LogDebug("Wake word PortAudio stream released"); }
            catch { _logger?.LogDebug("Wake word stream dispose skipped (device changed)"); }
            // Terminate is paired with the Initialize done in StartAsync for each capture cycle.
            try { PortAudio.Terminate(); }
            catch { /* native graph may already be closed */ }
        }
        finally
        {
            if (taken)
                System.Threading.Monitor.Exit(PortAudioLock.Instance);

            // ALWAYS balance the registration, even when the lock isn't taken (timeout).
            // Skipping this counter balance leaks an open-count entry,
            // which latently corrupts PortAudio shutdown decisions elsewhere.
            PortAudioInterop.UnregisterOpenStream();
        }
    }

    /// <summary>
    /// PortAudio callback — converts float32 → 16-bit PCM. Mirrors
    /// <see cref="PortAudioAudioCaptureService.OnAudioCallback"/>.
    /// </summary>
    private StreamCallbackResult OnAudioCallback(
        nint input,
        nint output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        nint userData)
    {
        // After Dispose the callback ends the stream instead of touching released buffers.
        if (Volatile.Read(ref _disposed) != 0)
            return StreamCallbackResult.Complete;

        // Record + count underflow/overflow from every callback, not just zero-frame ones.
        // ALSA/WASAPI/Pulse routinely return InputOverflow/InputUnderflow via statusFlags
        // along with a valid buffer.
        var flags = (int)statusFlags;
        if (flags != 0)
        {
            long cur, next;
            do
            {
                cur = Interlocked.Read(ref _callbackStatus);
                // The count lives in the high 32 bits and the OR'd flags in the low 32 bits. The
                // compare-exchange loop retries until no other callback changed the word in
                // between, so neither field loses an update.
                next = PackStatus((int)(cur >> 32) + 1, (int)cur | flags);
            } while (Interlocked.CompareExchange(ref _callbackStatus, next, cur) != cur);
        }

        if (input == IntPtr.Zero || frameCount == 0)
        {
            // Circuit-breaker: a hot mic can make ALSA deliver thousands of back-to-back
            // zero-frame callbacks. Left unbounded, that burns the whole watchdog timeout and then
            // tears down PortAudio state under a supposedly-still-running stream. Bail with Abort
            // (not Complete) so PortAudio flags the stream dead and the normal reconnect path takes
            // over. 50 is well above any transient glitch.
            if (Interlocked.Increment(ref _consecutiveErrorCallbacks) > 50)
            {
                _logger?.LogWarning("Wake word audio: too many error callbacks — aborting corrupt stream");
                return StreamCallbackResult.Abort;
            }
            return StreamCallbackResult.Continue;
        }
        // Any real buffer proves the stream is alive, so the empty-callback run starts again from
        // zero.
        Volatile.Write(ref _consecutiveErrorCallbacks, 0);

        try
        {
            var frames = (int)frameCount;
            var channels = _deviceChannelCount;

            var sampleBuffer = _nativeSampleBuffer;
            if (channels > 1)
            {
                var totalSamples = frames * channels;
                var interleaved = _interleavedBuffer;
                // Buffers are sized from the requested frames per buffer, but the driver may
                // deliver more, especially when zero frames is requested. They are grown here
                // rather than overrun; they are never shrunk.
                if (interleaved is null || totalSamples > interleaved.Length)
                    _interleavedBuffer = interleaved = new float[totalSamples];
                System.Runtime.InteropServices.Marshal.Copy(input, interleaved, 0, totalSamples);
                if (frames > sampleBuffer!.Length)
                    _nativeSampleBuffer = sampleBuffer = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0f;
                    for (int ch = 0; ch < channels; ch++)
                        sum += interleaved[i * channels + ch];
                    // Channels are averaged rather than summed, so stereo downmix stays within the
                    // -1..1 range of a single channel.
                    sampleBuffer[i] = sum / channels;
                }
            }
            else
            {
                if (frames > sampleBuffer!.Length)
                    _nativeSampleBuffer = sampleBuffer = new float[frames];
                System.Runtime.InteropServices.Marshal.Copy(input, sampleBuffer, 0, frames);
            }

            var resampleRatio = _resampleRatio;
            var offset = _resampleOffset;
            // Upper bound on output samples for this buffer, counting the carried-over offset.
            // Example: 48 kHz gives ratio 3.0; 4800 frames with offset 0 gives 1601, one more than
            // the 1600 the loop emits.
            var maxResampled = (int)((frames - offset + resampleRatio - 0.0001) / resampleRatio) + 1;

            var resampled = _resampleOutputBuffer;
            if (resampled is null || maxResampled > resampled.Length)
                _resampleOutputBuffer = resampled = new float[Math.Max(maxResampled, 1024)];

            int resampledCount = 0;
            while (offset < frames)
            {
                var srcIndex = (int)offset;
                var frac = (float)(offset - srcIndex);
                // Linear interpolation between adjacent native samples. The last sample has no
                // right neighbour in this buffer, so it is used as is rather than reading past the
                // frames delivered.
                resampled[resampledCount] = (srcIndex + 1 < frames)
                    ? sampleBuffer[srcIndex] * (1f - frac) + sampleBuffer[srcIndex + 1] * frac
                    : sampleBuffer[srcIndex];
                offset += resampleRatio;
                resampledCount++;
            }
            // Carry the fractional read position into the next callback so output spacing stays
            // even across buffer boundaries. Example: with ratio 3.0 and 4800 frames the loop
            // stops at offset 4800, leaving 0; a 4801-frame buffer ends at 4803, leaving 2.
            _resampleOffset = offset - frames;
            if (resampledCount == 0)
                return StreamCallbackResult.Continue;

            var gain = InputGain;
            if (gain != 1f)
            {
                for (int i = 0; i < resampledCount; i++)
                    resampled[i] = Math.Clamp(resampled[i] * gain, -1f, 1f);
            }

            var byteCount = resampledCount * 2;
            var pcm = _pcmOutputBuffer;
            if (pcm is null || byteCount > pcm.Length)
                _pcmOutputBuffer = pcm = new byte[Math.Max(byteCount, 2048)];
            for (int i = 0; i < resampledCount; i++)
            {
                // Scale to 16-bit and clamp; -1.0 maps to -32767, so short.MinValue is never
                // produced from in-range input.
                var clamped = (short)Math.Clamp(resampled[i] * 32767f, short.MinValue, short.MaxValue);
                // Little-endian byte order: low byte first, then high byte.
                pcm[i * 2]     = (byte)(clamped & 0xFF);
                pcm[i * 2 + 1] = (byte)((clamped >> 8) & 0xFF);
            }

            // The memory wraps the reused PCM buffer, so its contents are overwritten by the next
            // callback. Handlers must copy the bytes if they keep them past the call.
            AudioDataAvailable?.Invoke(this, new ReadOnlyMemory<byte>(pcm, 0, byteCount));
        }
        catch (Exception ex)
        {
            // Record so DrainCallbackError can report it: an exception in the callback is transient
            // by nature and must NOT leave the mic flagged as permanently dead.
            Interlocked.Increment(ref _callbackExceptionCount);
            // Swallowing the exception keeps the stream running. Letting it escape into the native
            // callback would not be a recoverable error.
            _lastCallbackExceptionMessage = ex.Message;
        }

        return StreamCallbackResult.Continue;
    }

    /// <summary>
    /// Atomically reads and clears the count of exceptions thrown in the PortAudio callback since the
    /// last call, plus returns the most recent message. The watchdog polls this each check; a non-zero
    /// count at reconnect time means the transient callback exception must not be reclassified as a hard
    /// mic failure. Returns 0 when no callback exception occurred since the last drain.
    /// </summary>
    public int DrainCallbackError(out string? lastMessage)
    {
        // The message is read before the count is cleared, so it may belong to an exception
        // counted in a later drain. It is never cleared.
        lastMessage = _lastCallbackExceptionMessage;
        return Interlocked.Exchange(ref _callbackExceptionCount, 0);
    }

    /// <summary>
    /// Atomically reads and clears the underflow/overflow (and other error) status flags reported by
    /// the PortAudio callback since the last call, plus how many errored callbacks carried them.
    /// <c>count == 0</c> means no errored callbacks since the last drain; the watchdog uses this to
    /// distinguish genuine ALSA underflow from our own InputOverflow diagnostics when classifying a
    /// hot/deaf mic's mid-test recovery batch.
    /// </summary>
    public int DrainStatusFlags(out PortAudioSharp.StreamCallbackFlags flags)
    {
        // Reads and resets count and flags in one step, so no callback update falls between them.
        var packed = Interlocked.Exchange(ref _callbackStatus, 0);
        flags = (PortAudioSharp.StreamCallbackFlags)(int)packed;
        return (int)(packed >> 32);
    }

    private int ResolveDevice(string deviceId)
    {
        // Both null and empty are treated as the system default.
        if (string.IsNullOrEmpty(deviceId))
            // An unset device means "use the system default". Use the proven-usable default
            // (possibly repairing a stale index) rather than the raw Pa_GetDefaultInputDevice,
            // which can be a -1 (none) or a monitor/dup device that fails to open (e.g. monitor
            // under Pulse/pipewire). Matches the named-resolver path below.
            return AudioDeviceNaming.ResolveUsableDefaultInputDeviceIndex(_logger);

        var idx = AudioDeviceNaming.ResolveInputDeviceIndex(deviceId, _logger);
        if (idx >= 0)
            return idx;

        // The saved device is not (yet) registered in this PortAudio init — common after a reboot
        // or wake, when the device re-enumerates slowly. Fall back to the usable default input;
        // a negative result routes to OpenStreamForDevice(-1), which refreshes the cache or throws
        // NoAudioInputDeviceException.
        var fallback = AudioDeviceNaming.ResolveUsableDefaultInputDeviceIndex(_logger);
        if (fallback < 0)
        {
            _logger?.LogWarning(
                "Wake word: saved input device '{Device}' NOT found in PortAudio and no usable default " +
                "input is available. The device has not re-enumerated yet (post-wake / RDP) — capture " +
                "will fail until it returns.",
                deviceId);
        }
        else
        {
            _logger?.LogWarning(
                "Wake word: saved input device '{Device}' NOT found in PortAudio — falling back to " +
                "default input (index {Index}). The device may not have re-enumerated yet (post-wake / " +
                "RDP); audio may be silent until it returns.",
                deviceId, fallback);
        }
        // A negative value is passed on, and OpenStreamForDevice treats it as no input device.
        return fallback;
    }

}
