using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using System.Runtime.InteropServices;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="ISoundEffectService"/>.
///
/// Cue synthesis runs in managed code and is rendered to mono float PCM
/// samples that are played through a PortAudio output stream, preferring the
/// MME host API and then DirectSound. If PortAudio playback fails, the cue is
/// encoded as WAV and handed to winmm <c>PlaySound</c>.
///
/// Playback lifecycle:
///   1. PortAudio is initialized once (lazily) under
///      <see cref="PortAudioInterop.SyncRoot"/> so
///      it never races against capture/playback services that share the same
///      Pa_Initialize/Pa_Terminate pair.
///   2. The cue buffer (mono float samples at 44.1 kHz) is streamed via a
///      PortAudio stream callback.
///   3. After the final frame, the finished callback signals on a
///      <see cref="ManualResetEventSlim"/> so the caller thread returns
///      deterministically.
///   4. The stream is stopped and disposed under the SyncRoot lock.
/// </summary>
public class WindowsSoundEffectService : ISoundEffectService, IDisposable
{
    private readonly ILogger<WindowsSoundEffectService> _logger;

    // Cached float PCM cues, generated once in the constructor.
    private readonly float[] _startSound;
    private readonly float[] _startQuietSound;
    private readonly float[] _stopSound;
    private readonly float[] _cancelSound;
    private readonly float[] _commandSound;
    private readonly float[] _errorSound;

    // Indicates whether PortAudio has been initialized by this service.
    // Accessed under PortAudioInterop.SyncRoot.
    private bool _paInitialized;

    // Dispose flag - accessed atomically.
    private volatile bool _disposed;

    // Number of cue streams currently open by this service.
    // Accessed under PortAudioInterop.SyncRoot.
    private int _activeCues;

    private const int SampleRate = 44100;
    /// <summary>
    /// 150 ms at 44100 Hz gives 44100 * 150 / 1000 = 6615 silent samples added after every cue.
    /// </summary>
    private const int TailPadMs = 150;

    #region Win32 P/Invoke (winmm.PlaySound - fallback only)

    // PlaySound is used only as a fallback when PortAudio playback fails.
    private const uint SND_SYNC   = 0x0000; // play synchronously (default)
    private const uint SND_MEMORY = 0x0004; // pszSound points to WAV image in memory

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(byte[] pszSound, nint hmod, uint fdwSound);

    #endregion

    #region PortAudio host API interop

    /// 
    /// Host API type ids from PortAudio (PaHostApiTypeId).
    /// 
    private enum PaHostApiType
    {
        DirectSound = 1,
        Mme = 2,
    }

    /// 
    /// Mirror of PortAudio's PaHostApiInfo struct.
    /// 
    [StructLayout(LayoutKind.Sequential)]
    private struct PaHostApiInfo
    {
        public int structVersion;
        public int type;
        public nint name;
        public int deviceCount;
        public int defaultInputDevice;
        public int defaultOutputDevice;
    }

    // Direct PortAudio exports used to find a host API's default output
    // device and to validate device indices before querying device info.
    [DllImport("portaudio", EntryPoint = "Pa_HostApiTypeIdToHostApiIndex")]
    private static extern int Pa_HostApiTypeIdToHostApiIndex(int type);

    [DllImport("portaudio", EntryPoint = "Pa_GetHostApiInfo")]
    private static extern nint Pa_GetHostApiInfo(int hostApi);

    [DllImport("portaudio", EntryPoint = "Pa_GetDeviceInfo")]
    private static extern nint Pa_GetDeviceInfo(int device);

    #endregion

    // ------------------------------------------------------------------ ctor

    public WindowsSoundEffectService(ILogger<WindowsSoundEffectService> logger)
    {
        _logger = logger;

        // Generate cached float PCM cues. The service re-uses these on every
        // play call; the cues are immutable and safe to share across
        // concurrent invocations.
        _startSound = PadTail(GenerateStartSound());
        _startQuietSound = PadTail(GenerateStartQuietSound());
        _stopSound = PadTail(GenerateStopSound());
        _cancelSound = PadTail(GenerateCancelSound());
        _commandSound = PadTail(GenerateCommandSound());
        _errorSound = PadTail(GenerateErrorSound());
    }

    // ---------------------------------------------------------------- playback

    public void PlayStart()       => Enqueue(_startSound);
    public void PlayStartQuiet()  => Enqueue(_startQuietSound);
    public void PlayStop()        => Enqueue(_stopSound);
    public void PlayCancel()      => Enqueue(_cancelSound);
    public void PlayCommand()     => Enqueue(_commandSound);
    public void PlayError()       => Enqueue(_errorSound);

    // Each cue plays on its own worker thread so rapid successive cues
    // superimpose naturally on the speakers instead of all colliding onto
    // the caller's (likely UI) thread.
    private void Enqueue(float[] cue)
    {
        // Exceptions are caught inside the work item because an unhandled exception on a pool
        // thread ends the process.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                PlayCue(cue);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to play sound effect");
            }
        });
    }

    ///
    /// Renders <paramref name="cue"/> to PCM via a temporary PortAudio output
    /// stream, waits for it to drain, then tears the stream down.
    /// 
    private void PlayCue(float[] cue)
    {
        // Checked outside the lock, so Dispose can still set the flag after this returns false;
        // the flag only stops new cues from starting.
        if (_disposed)
            return;

        // The finished callback signals the supplied ManualResetEventSlim
        // once the last frame has been consumed.
        PortAudioSharp.Stream? stream = null;
        ManualResetEventSlim? done = null;
        try
        {
            // Init, device lookup, open and start all run under the shared lock, so another
            // service's Pa_Terminate cannot happen between these steps.
            lock (PortAudioInterop.SyncRoot)
            {
                EnsurePortAudioInitializedUnsafe();

                var outputDevice = ResolveOutputDevice();
                // A negative index means no device was found; throwing here sends the cue to the
                // PlaySound fallback.
                if (outputDevice < 0)
                    throw new InvalidOperationException("No PortAudio output device available");

                done = new ManualResetEventSlim(false);
                stream = OpenAndStartUnsafe(outputDevice, cue, done);

                // Track this stream so any in-flight cue also counts
                // toward the capture/playback guard's open-stream tally.
                PortAudioInterop.RegisterOpenStream();
                _activeCues++;
            }

            // Wait OUTSIDE of the lock — the audio thread drives the callback.
            var duration = TimeSpan.FromSeconds(cue.Length / (double)SampleRate + 2.0);
            done.Wait(duration);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PortAudio cue playback failed — falling back to winmm PlaySound");
            // SND_MEMORY without SND_ASYNC plays synchronously, so this pool thread blocks until
            // the WAV finishes; the return value is ignored.
            PlaySound(EncodeWav(cue), nint.Zero, SND_MEMORY);
        }
        finally
        {
            // Tear-down under SyncRoot so Pa_Terminate in Dispose can never
            // be invoked while we're mid-stop.
            if (stream != null)
            {
                // Runs even after a timeout, so a stream that never signalled is still stopped and
                // the open-stream tally stays balanced.
                lock (PortAudioInterop.SyncRoot)
                {
                    try { stream.Stop(); } catch { /* best-effort */ }
                    try { stream.Dispose(); } catch { /* best-effort */ }
                    // Suppress the finalizer — Dispose() already closed the
                    // stream, so teardown must not run a second time.
                    try { GC.SuppressFinalize(stream); } catch { /* no-op */ }
                    PortAudioInterop.UnregisterOpenStream();
                    // The last cue to close after Dispose performs the deferred Terminate.
                    if (--_activeCues == 0 && _disposed && _paInitialized)
                    {
                        _paInitialized = false;
                        try { PortAudio.Terminate(); } catch { /* Ignore shutdown errors. */ }
                    }
                }
            }
            // Disposed only after Stop, so the finished callback cannot call Set on a disposed
            // event.
            done?.Dispose();
        }
    }

    // ------------------------------------------------------------- helpers

    private void EnsurePortAudioInitializedUnsafe()
    {
        if (_paInitialized)
            return;

        PortAudio.Initialize();
        _paInitialized = true;
    }

    /// 
    /// Resolve the preferred output device index via the MME host API,
    /// then DirectSound. Falls back to the PortAudio default when neither
    /// reports a default output device.
    /// 
    private int ResolveOutputDevice()
    {
        // MME is tried first, then DirectSound. A host API that is missing, has no default output
        // (-1), or throws falls through to the next one.
        foreach (var api in new[] { PaHostApiType.Mme, PaHostApiType.DirectSound })
        {
            try
            {
                int hostApiIndex = Pa_HostApiTypeIdToHostApiIndex((int)api);
                if (hostApiIndex < 0)
                    continue;

                var info = Marshal.PtrToStructure<PaHostApiInfo>(Pa_GetHostApiInfo(hostApiIndex));
                if (info.defaultOutputDevice >= 0)
                    return info.defaultOutputDevice;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Host API {Host} lookup failed", api);
            }
        }

        // May still be negative when no output device exists; PlayCue treats that as a failure.
        return PortAudio.DefaultOutputDevice;
    }

    private PortAudioSharp.Stream OpenAndStartUnsafe(int device, float[] cue, ManualResetEventSlim done)
    {
        // The callback copies cue[pos..pos + frameCount] into the output
        // buffer and returns Complete once the cue is exhausted.
        int pos = 0;

        StreamCallbackResult Callback(nint input, nint output, uint frameCount, ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, nint userData)
        {
            int framesPerCall = (int)frameCount;
            // In the last call, cue.Length - pos can be smaller than frameCount. For example, with
            // 100 samples left and frameCount 256, 100 are copied and 156 are zero-filled.
            int available = Math.Min(framesPerCall, cue.Length - pos);
            if (available > 0)
            {
                Marshal.Copy(cue, pos, output, available);
            }
            if (available < framesPerCall)
            {
                // Pad the rest with silence (mono → 1 float per frame).
                var padBytes = new float[framesPerCall - available];
                // The offset is in bytes, 4 per float frame, because the output buffer is mono
                // Float32.
                Marshal.Copy(padBytes, 0, output + (available * sizeof(float)), padBytes.Length);
            }

            pos += available;

            // Returning Complete makes PortAudio finish the stream and then call FinishedCallback,
            // which wakes the waiting thread.
            return pos >= cue.Length
                ? StreamCallbackResult.Complete
                : StreamCallbackResult.Continue;
        }

        void FinishedCallback(nint userData)
        {
            done.Set();
        }

        // Checked first so a bad index fails with a clear message before the stream constructor is
        // reached.
        if (!TryGetDeviceInfo(device, out var info))
            throw new InvalidOperationException($"Failed to get device info for device index {device}");

        var outputParams = new StreamParameters
        {
            device = device,
            channelCount = 1,
            sampleFormat = SampleFormat.Float32,
            suggestedLatency = info.defaultLowOutputLatency,
            hostApiSpecificStreamInfo = IntPtr.Zero,
        };

        var stream = new PortAudioSharp.Stream(
            null,
            outputParams,
            SampleRate,
            0,
            StreamFlags.NoFlag,
            Callback,
            IntPtr.Zero);

        try
        {
            // The finished callback must be attached before Start, or a very short cue could
            // complete before anything signals done.
            stream.SetFinishedCallback(FinishedCallback);
            stream.Start();
            return stream;
        }
        catch
        {
            // Stop + dispose on start failure so the stream is not left
            // in an indeterminate state.
            try { stream.Stop(); } catch { /* best-effort */ }
            try { stream.Dispose(); } catch { /* best-effort */ }
            try { GC.SuppressFinalize(stream); } catch { /* no-op */ }
            // Rethrown so PlayCue falls back to PlaySound. stream stays null there, so the tally
            // is neither registered nor unregistered.
            throw;
        }
    }

    private bool TryGetDeviceInfo(int device, out DeviceInfo deviceInfo)
    {
        deviceInfo = default;
        if (device < 0)
            return false;

        try
        {
            // The raw export returns null for an invalid index, which is checked before asking the
            // wrapper for the managed DeviceInfo.
            var handle = Pa_GetDeviceInfo(device);
            if (handle == IntPtr.Zero)
                return false;

            deviceInfo = PortAudio.GetDeviceInfo(device);
            return true;
        }
        catch
        {
            // Invalid index or native failure — report as unavailable.
            return false;
        }
    }

    // ------------------------------------------------------------------ sound gen

    /// 
    /// Pads <paramref name="samples"/> with 150 ms of trailing silence so the
    /// output stream doesn't cut the tail off when it closes.
    /// All six cue methods funnel through here.
    /// 
    private static float[] PadTail(float[] samples)
    {
        int pad = SampleRate * TailPadMs / 1000;
        var padded = new float[samples.Length + pad];
        samples.CopyTo(padded, 0);
        return padded;
    }

    private static float[] GenerateStartSound()
    {
        const double f1 = 233.0;  // ~A#3 
        const double f2 = 466.0;  // Octave above

        var cue = GenerateTone(f1, 130, 0.24f);
        var bright = GenerateTone(f2, 130, 0.24f);

        MixLayer(cue, bright, 0.15f);

        // 65ms exponential decay: sharp attack, clear ringing tail.
        ApplyExponentialDecay(cue, 65);

        // Smooth S-curve fade eliminates hard attack/release clicks.
        ApplySmoothFadeEnvelope(cue, fadeInMs: 3, fadeOutMs: 20);

        return cue;
    }

    private static float[] GenerateStartQuietSound()
    {
        // Quiet auto-start cue: a single soft high tone.
        const double f1 = 700.0;  // single high tone , voice-detected ping
        var cue = GenerateTone(f1, 60, volume: 0.08f);
        ApplyFadeEnvelope(cue, fadeInMs: 3, fadeOutMs: 30);
        return cue;
    }

    private static float[] GenerateStopSound()
    {
        const double f1 = 220.0;  // A3 - lower than start for distinction
        const double f2 = 440.0;  // Octave above

        var cue = GenerateTone(f1, 100, 0.24f);
        var bright = GenerateTone(f2, 100, 0.24f);

        MixLayer(cue, bright, 0.15f);
        ApplyExponentialDecay(cue, 50);
        ApplySmoothFadeEnvelope(cue, fadeInMs: 3, fadeOutMs: 18);

        // 20 ms gap = 882 zero samples. The new array is already zero, so the gap is never copied,
        // only skipped by the offset on line 495.
        var gap = new float[(int)(SampleRate * 0.020)];

        const double f3 = 294.0;  // short second high tone — recording confirmation
        const double f4 = 588.0;  // its own harmonic, brighter
        var confirm = GenerateTone(f3, 130, 0.24f);
        var confirmBright = GenerateTone(f4, 130, 0.24f);
        MixLayer(confirm, confirmBright, 0.15f);
        ApplyExponentialDecay(confirm, 60);
        ApplySmoothFadeEnvelope(confirm, fadeInMs: 3, fadeOutMs: 25);

        var combined = new float[cue.Length + gap.Length + confirm.Length];
        cue.CopyTo(combined, 0);
        confirm.CopyTo(combined, cue.Length + gap.Length);
        return combined;
    }

    private static float[] GenerateCommandSound()
    {
        // Upward sweep with a half-sine envelope — distinct acknowledgment tone for voice commands
        const double startFreq = 200.0;   // 200 Hz  
        const double endFreq = 400.0;     // 400 Hz
        const int durationMs = 180;       // Slightly longer than beeps
        const float volume = 0.22f;

        // 44100 * 180 / 1000 = 7938 samples.
        int totalSamples = SampleRate * durationMs / 1000;
        var samples = new float[totalSamples];

        for (int i = 0; i < totalSamples; i++)
        {
            // fraction runs over [0, 1), so the half-sine envelope starts at zero and ends just
            // above zero.
            double fraction = (double)i / totalSamples;
            // freq times t is not the integrated phase, so the pitch actually heard rises faster
            // than the 200 to 400 Hz range suggests. Changing this changes how the cue sounds.
            double freq = startFreq + (endFreq - startFreq) * fraction;
            double t = i / (double)SampleRate;

            float envelope = (float)Math.Sin(Math.PI * fraction) * volume;
            samples[i] = envelope * (float)Math.Sin(2 * Math.PI * freq * t);
        }

        return samples;
    }

    private static float[] GenerateErrorSound()
    {
        const double highFreq = 400.0;  // High tone: 400 Hz
        const double lowFreq = 250.0;   // Low tone: 250 Hz
        const int toneDurationMs = 80;  // 80ms per tone
        const int silenceDurationMs = 40; // 40ms gap between tones

        var highTone = GenerateTone(highFreq, toneDurationMs, volume: 0.3f);
        // 40 ms gives 1764 samples. Zero-filled, so combined already holds this silence between
        // the two tones.
        var silence = new float[(int)(SampleRate * silenceDurationMs / 1000.0)];
        var lowTone = GenerateTone(lowFreq, toneDurationMs, volume: 0.3f);

        // Combine: high tone + silence + low tone
        var combined = new float[highTone.Length + silence.Length + lowTone.Length];
        highTone.CopyTo(combined, 0);
        lowTone.CopyTo(combined, highTone.Length + silence.Length);

        // The fade is applied to the combined buffer, so only the start of the high tone and the
        // end of the low tone are shaped.
        ApplyFadeEnvelope(combined, 3, 30);
        return combined;
    }

    private static float[] GenerateCancelSound()
    {
        // Downward sweep from 350 Hz to 200 Hz over 120 ms
        const double startFreq = 350.0;
        const double endFreq = 200.0;
        var cue = GenerateFrequencySweep(startFreq, endFreq, 120, 0.35f);
        ApplyFadeEnvelope(cue, 3, 40);
        return cue;
    }

    /// 
    /// Generate a plain sine-wave tone.
    /// Produces mono float samples in the range [-volume, volume].
    /// 
    private static float[] GenerateTone(double frequencyHz, int durationMs, float volume)
    {
        // Integer division truncates. For example, 130 ms gives 5733 samples; durationMs 0 gives
        // an empty array.
        int totalSamples = (SampleRate * durationMs) / 1000;
        var samples = new float[totalSamples];

        for (int i = 0; i < totalSamples; i++)
        {
            double t = i / (double)SampleRate;
            samples[i] = (float)(
                Math.Sin(2 * Math.PI * frequencyHz * t) *
                volume);
        }

        return samples;
    }

    /// 
    /// Generate a linear sine-wave sweep from <paramref name="startHz"/> to <paramref name="endHz"/>.
    /// 
    private static float[] GenerateFrequencySweep(
        double startHz, double endHz,
        int durationMs, float volume)
    {
        int totalSamples = (SampleRate * durationMs) / 1000;
        var samples = new float[totalSamples];

        for (int i = 0; i < totalSamples; i++)
        {
            // The same non-integrated phase as GenerateCommandSound, so the perceived sweep
            // differs from the start-to-end Hz values given.
            double fraction = (double)i / totalSamples;
            double freq = startHz + (endHz - startHz) * fraction;
            double t = i / (double)SampleRate;

            samples[i] = (float)(
                Math.Sin(2 * Math.PI * freq * t) *
                volume);
        }

        return samples;
    }

    /// <summary>
    /// Apply a short linear amplitude ramp at the start (fade-in) and end (fade-out)
    /// to eliminate hard on/off clicks that punctuate the tone.
    /// </summary>
    private static void ApplyFadeEnvelope(float[] samples, int fadeInMs, int fadeOutMs)
    {
        // At 44100 Hz, 3 ms gives 132 samples and 30 ms gives 1323. Both loops also stop at
        // samples.Length, so a short buffer cannot be overrun.
        int fadeInSamples = (int)(SampleRate * fadeInMs / 1000.0);
        int fadeOutSamples = (int)(SampleRate * fadeOutMs / 1000.0);

        for (int i = 0; i < fadeInSamples && i < samples.Length; i++)
        {
            float multiplier = i / (float)fadeInSamples;
            samples[i] *= multiplier;
        }

        for (int i = 0; i < fadeOutSamples && i < samples.Length; i++)
        {
            int index = samples.Length - 1 - i;
            // The last sample has i = 0, so the ramp reaches exactly zero at the very end.
            float multiplier = i / (float)fadeOutSamples;
            samples[index] *= multiplier;
        }
    }

    /// <summary>
    /// Additively mix <paramref name="layer"/> into <paramref name="target"/> at a reduced gain,
    /// truncating to the shorter of the two buffers.
    /// </summary>
    private static void MixLayer(float[] target, float[] layer, float gain)
    {
        // Only the overlap is mixed. In every caller both buffers come from the same duration, so
        // they are the same length.
        int count = Math.Min(target.Length, layer.Length);
        for (int i = 0; i < count; i++)
        {
            // Gain 0.15 on a 0.24 layer adds at most 0.036, so the peak stays below 1.0 before
            // encoding.
            target[i] += layer[i] * gain;
        }
    }

    /// <summary>
    /// Smooth S-curve envelope using a cubic polynomial (f(x) = 3x² − 2x³) instead of a
    /// linear ramp. Derivative = 0 at both endpoints, so the amplitude curve is continuous
    /// with zero slope — no derivative discontinuity, no pop.
    /// </summary>
    private static void ApplySmoothFadeEnvelope(float[] samples, int fadeInMs, int fadeOutMs)
    {
        int fadeInSamples = (int)(SampleRate * fadeInMs / 1000.0);
        int fadeOutSamples = (int)(SampleRate * fadeOutMs / 1000.0);

        // Smooth S-curve: f(x) = 3x² − 2x³
        // At x=0,1: f=0,1 and f'=0. At x=0.5: f=0.5, same as linear.
        // f''(x) = 6 − 12x = 0 only at x=0.5, so the slope is
        // steepest at the midpoint.
        for (int i = 0; i < fadeInSamples && i < samples.Length; i++)
        {
            float x = i / (float)fadeInSamples;
            samples[i] *= 3f * x * x - 2f * x * x * x;
        }

        for (int i = 0; i < fadeOutSamples && i < samples.Length; i++)
        {
            int index = samples.Length - 1 - i;
            float x = i / (float)fadeOutSamples;
            samples[index] *= 3f * x * x - 2f * x * x * x;
        }
    }

    /// 
    /// Exponential envelope: amplitude = exp(-t / tauMs).
    /// Gives each tone a clear ring-down instead of a flat gate.
    /// 
    private static void ApplyExponentialDecay(float[] samples, double tauMs)
    {
        // At t = tau the amplitude is 1/e, about 0.37. For example, with tau 65 ms the 130 ms
        // start tone ends near e^-2, about 0.14, before its fade-out.
        double tauSeconds = tauMs / 1000.0;
        for (int i = 0; i < samples.Length; i++)
        {
            double t = i / (double)SampleRate;
            samples[i] *= (float)Math.Exp(-t / tauSeconds);
        }
    }

    /// 
    /// Minimal WAV encoder — writes 16-bit PCM little-endian.
    /// Used for the <see cref="PlaySound"/> fallback when the PortAudio path fails.
    /// 
    private static byte[] EncodeWav(float[] samples)
    {
        // 44100 * 2 = 88200 bytes per second for 16-bit mono.
        int byteRate = SampleRate * 2; // 16-bit mono = 2 bytes/sample
        int dataSize = samples.Length * 2;
        int fileSize = 44 + dataSize;

        var data = new byte[fileSize];
        int offset = 0;

        // RIFF header
        WriteString(data, offset, "RIFF"); offset += 4;
        // The RIFF size excludes the 8-byte "RIFF"+size prefix: the 44-byte header minus 8 is 36,
        // plus the data.
        WriteInt32(data, offset, 36 + dataSize); offset += 4;
        WriteString(data, offset, "WAVE"); offset += 4;

        // fmt chunk
        WriteString(data, offset, "fmt "); offset += 4;
        WriteInt32(data, offset, 16); offset += 4;          // chunk size
        WriteInt16(data, offset, 1); offset += 2;           // audio format (PCM)
        WriteInt16(data, offset, 1); offset += 2;           // channels (mono)
        WriteInt32(data, offset, SampleRate); offset += 4;  // sample rate
        WriteInt32(data, offset, byteRate); offset += 4;    // byte rate
        WriteInt16(data, offset, 2); offset += 2;           // block align
        WriteInt16(data, offset, 16); offset += 2;          // bits per sample

        // data chunk
        WriteString(data, offset, "data"); offset += 4;
        WriteInt32(data, offset, dataSize); offset += 4;

        // Convert float samples to 16-bit PCM
        for (int i = 0; i < samples.Length; i++)
        {
            // Clamping keeps summed samples inside the short range. For example, 1.0 becomes
            // 32767, and -1.0 becomes -32767, not -32768.
            float clamped = Math.Clamp(samples[i], -1.0f, 1.0f);
            short pcm = (short)(clamped * short.MaxValue);
            data[offset++] = (byte)(pcm & 0xFF);
            data[offset++] = (byte)((pcm >> 8) & 0xFF);
        }

        return data;
    }

    private static void WriteString(byte[] buf, int off, string val)
    {
        // Each char is written as one byte, so only ASCII tags such as RIFF, WAVE, fmt and data
        // encode correctly.
        for (int i = 0; i < val.Length; i++)
            buf[off + i] = (byte)val[i];
    }

    private static void WriteInt32(byte[] buf, int off, int val)
    {
        buf[off + 0] = (byte)(val & 0xFF);
        buf[off + 1] = (byte)((val >> 8) & 0xFF);
        buf[off + 2] = (byte)((val >> 16) & 0xFF);
        buf[off + 3] = (byte)((val >> 24) & 0xFF);
    }

    private static void WriteInt16(byte[] buf, int off, short val)
    {
        buf[off + 0] = (byte)(val & 0xFF);
        buf[off + 1] = (byte)((val >> 8) & 0xFF);
    }

    // ------------------------------------------------------------------- dispose

    public void Dispose()
    {
        // Not an atomic check-and-set, so two concurrent Dispose calls can both pass; the lock and
        // the _paInitialized check keep Terminate to one call.
        if (_disposed)
            return;
        _disposed = true;

        // Terminate under SyncRoot so cue shutdown cannot race an
        // in-flight capture/playback. No further cue starts once
        // _disposed is set.
        lock (PortAudioInterop.SyncRoot)
        {
            // Terminate runs only if this service's own Initialize succeeded, which keeps calls
            // paired with the ones shared by other services.
            // While cues are still open, the last one to close terminates instead.
            if (_paInitialized && _activeCues == 0)
            {
                _paInitialized = false;
                try
                {
                    PortAudio.Terminate();
                }
                catch
                {
                    // Ignore shutdown errors.
                }
            }
        }
    }
}
