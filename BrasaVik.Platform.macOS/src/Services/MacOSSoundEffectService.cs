using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// Plays custom sound effects for dictation events using AudioToolbox.
///
/// Flow:
///   1. Constructor generates .wav files into a temp directory
///      ($TMPDIR/BrasaVik/sounds/)
///   2. AudioServicesCreateSystemSoundID registers each file and
///      returns a UInt32 sound handle
///   3. AudioServicesPlaySystemSound(id) plays the sound; the call
///      returns immediately.
/// </summary>
public class MacOSSoundEffectService : ISoundEffectService, IDisposable
{
    private readonly ILogger<MacOSSoundEffectService> _logger;
    /// <summary>
    /// Every sound id uses 0 to mean registration failed. PlaySound and Dispose skip 0.
    /// </summary>
    private readonly uint _startSoundId;
    private readonly uint _startQuietSoundId;
    private readonly uint _stopSoundId;
    private readonly uint _cancelSoundId;
    private readonly uint _commandSoundId;
    private readonly uint _errorSoundId;
    private readonly string _soundDir;

    private const int SampleRate = 44100;

    // AudioToolbox (System Sound API) ───────────────────────────────
    private const string AudioToolboxLib =
        "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";

    [DllImport(AudioToolboxLib, EntryPoint = "AudioServicesCreateSystemSoundID")]
    private static extern int AudioServicesCreateSystemSoundID(nint cfUrl, out uint soundId);

    [DllImport(AudioToolboxLib, EntryPoint = "AudioServicesPlaySystemSound")]
    private static extern void AudioServicesPlaySystemSound(uint soundId);

    [DllImport(AudioToolboxLib, EntryPoint = "AudioServicesDisposeSystemSoundID")]
    private static extern void AudioServicesDisposeSystemSoundID(uint soundId);

    // CoreFoundation File System URL ────────────────────────────────
    // Avoids dependency on manually constructed file:// URLs.
    private const string CoreFoundationLib =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(
        nint alloc, string cStr, uint encoding);

    [DllImport(CoreFoundationLib, EntryPoint = "CFURLCreateWithFileSystemPath")]
    private static extern nint CFURLCreateWithFileSystemPath(
        nint alloc, nint cfStr,
        int pathStyle,      // kCFURLPOSIXPathStyle = 0
        bool isDirectory);

    [DllImport(CoreFoundationLib, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    public MacOSSoundEffectService(ILogger<MacOSSoundEffectService> logger)
    {
        _logger = logger;

        // A fixed shared path. Each construction overwrites the files, and Dispose deletes the
        // whole directory.
        _soundDir = Path.Combine(Path.GetTempPath(), "BrasaVik", "sounds");
        Directory.CreateDirectory(_soundDir);

        // All six sounds are generated and registered synchronously in the constructor. A
        // file-write failure throws out of the constructor. A CoreFoundation or AudioServices
        // failure only yields id 0.
        _startSoundId = RegisterSound("start.wav", GenerateStartSound());
        _startQuietSoundId = RegisterSound("start-quiet.wav", GenerateStartQuietSound());
        _stopSoundId = RegisterSound("stop.wav", GenerateStopSound());
        _cancelSoundId = RegisterSound("cancel.wav", GenerateCancelSound());
        _commandSoundId = RegisterSound("command.wav", GenerateCommandSound());
        _errorSoundId = RegisterSound("error.wav", GenerateErrorSound());
    }

    public void PlayStart() => PlaySound(_startSoundId);
    public void PlayStartQuiet() => PlaySound(_startQuietSoundId);
    public void PlayStop() => PlaySound(_stopSoundId);
    public void PlayCancel() => PlaySound(_cancelSoundId);
    public void PlayCommand() => PlaySound(_commandSoundId);
    public void PlayError() => PlaySound(_errorSoundId);

    /// <summary>
    /// Write the .wav file to disk and register it with AudioServices.
    /// Returns 0 on failure.
    /// </summary>
    private uint RegisterSound(string fileName, byte[] wavData)
    {
        var filePath = Path.Combine(_soundDir, fileName);
        File.WriteAllBytes(filePath, wavData);

        // Build CFString and CFURL for the file path
        var cfStr = CFStringCreateWithCString(
            nint.Zero, filePath,
            0x08000100); // kCFStringEncodingUTF8
        if (cfStr == nint.Zero)
        {
            _logger.LogWarning("Failed to create CFString for {Path}", filePath);
            return 0;
        }

        var fileUrl = CFURLCreateWithFileSystemPath(
            nint.Zero, cfStr, 0 /* kCFURLPOSIXPathStyle */, false);
        // The string is released once the URL call returns, whether or not the URL was created.
        CFRelease(cfStr);

        if (fileUrl == nint.Zero)
        {
            _logger.LogWarning("Failed to create CFURL for {Path}", filePath);
            return 0;
        }

        var status = AudioServicesCreateSystemSoundID(fileUrl, out uint soundId);
        // Released on both the success and failure paths.
        CFRelease(fileUrl);

        // A nonzero status is failure. The out id is discarded and 0 is returned instead.
        if (status != 0)
        {
            _logger.LogWarning(
                "AudioServicesCreateSystemSoundID failed for {Path}: status={Status}",
                filePath, status);
            return 0;
        }

        _logger.LogInformation(
            "Registered sound effect: {File} -> soundId={Id}", fileName, soundId);
        return soundId;
    }

    /// <summary>
    /// Fire a system sound. This is a direct AudioToolbox call - no
    /// AppKit dependency, no NSSound object lifecycle to manage.
    /// </summary>
    private void PlaySound(uint soundId)
    {
        if (soundId == 0)
        {
            _logger.LogWarning("Cannot play sound: invalid soundId");
            return;
        }

        _logger.LogDebug("Playing sound effect: soundId={Id}", soundId);
        AudioServicesPlaySystemSound(soundId);
    }

    public void Dispose()
    {
        // Ids are disposed before the directory holding their files is deleted.
        if (_startSoundId != 0) AudioServicesDisposeSystemSoundID(_startSoundId);
        if (_startQuietSoundId != 0) AudioServicesDisposeSystemSoundID(_startQuietSoundId);
        if (_stopSoundId != 0) AudioServicesDisposeSystemSoundID(_stopSoundId);
        if (_cancelSoundId != 0) AudioServicesDisposeSystemSoundID(_cancelSoundId);
        if (_commandSoundId != 0) AudioServicesDisposeSystemSoundID(_commandSoundId);
        if (_errorSoundId != 0) AudioServicesDisposeSystemSoundID(_errorSoundId);

        // Clean up the temp directory (best effort)
        try { Directory.Delete(_soundDir, recursive: true); }
        catch { /* Ignore; best-effort cleanup */ }
    }

    // WAV generation ───────────────────────────────────────────────

    /// <summary>
    /// Dual-layer start chime: fundamental at 233 Hz with its octave
    /// at 466 Hz mixed in at gain 0.15.
    /// </summary>
    private static byte[] GenerateStartSound()
    {
        // 130 ms is 5733 samples. After mixing, the peak is 0.24 + 0.24 × 0.15 = 0.276, well under
        // the encoder's clamp.
        var fundamental = GenerateTone(233, 130, 0.24f);
        var harmonic = GenerateTone(466, 130, 0.24f);
        MixLayer(fundamental, harmonic, 0.15f);

        // Exponential decay (τ=65 ms) first, then smooth fade.
        // Decay shapes the timbre; the 3ms/20ms smooth fade in/out
        // eliminates click artifacts.
        ApplyExponentialDecay(fundamental, 65);
        // 3 ms is 132 samples and 20 ms is 882 samples.
        ApplySmoothFadeEnvelope(fundamental, 3, 20);
        return EncodeWav(fundamental);
    }

    /// <summary>
    /// Quiet 700 Hz blip - audible in noisy environments but
    /// non-intrusive. Short envelope so it doesn't linger.
    /// </summary>
    private static byte[] GenerateStartQuietSound()
    {
        // 60 ms is 2646 samples. The fade-out takes the last 1323 of them, half the blip.
        var samples = GenerateTone(700, 60, 0.08f);
        ApplyFadeEnvelope(samples, 3, 30);
        return EncodeWav(samples);
    }

    /// <summary>
    /// Two dual-layer tones (220 Hz, then 294 Hz) separated by a 20ms gap.
    /// </summary>
    private static byte[] GenerateStopSound()
    {
        var highTone = GenerateTone(220, 100, 0.24f);
        var lowHarmonic = GenerateTone(440, 100, 0.24f);
        MixLayer(highTone, lowHarmonic, 0.15f);
        // With τ = 50 ms over 100 ms, the tail ends at e^−2 ≈ 0.135 before the fade.
        ApplyExponentialDecay(highTone, 50);
        ApplySmoothFadeEnvelope(highTone, 3, 18);

        // 882 samples. Only its length is used: the combined array starts zeroed, so the gap
        // region stays silent.
        var gap = new float[(int)(SampleRate * 20 / 1000f)];

        var lowTone = GenerateTone(294, 130, 0.24f);
        var midHarmonic = GenerateTone(588, 130, 0.24f);
        MixLayer(lowTone, midHarmonic, 0.15f);
        ApplyExponentialDecay(lowTone, 60);
        ApplySmoothFadeEnvelope(lowTone, 3, 25);

        // 4410 + 882 + 5733 = 11025 samples, or 0.25 s.
        var combined = new float[highTone.Length + gap.Length + lowTone.Length];
        highTone.CopyTo(combined, 0);
        lowTone.CopyTo(combined, highTone.Length + gap.Length);

        return EncodeWav(combined);
    }

    /// <summary>
    /// Rising tonal signature - half-sine volume shape with a
    /// 200→400 Hz chirp.
    /// </summary>
    private static byte[] GenerateCommandSound()
    {
        // 7938 samples.
        int sampleCount = (int)(SampleRate * 180 / 1000f); // 180ms
        var samples = new float[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            // Runs from 0 to (n−1)/n, never reaching 1. The envelope's last sample is therefore
            // near zero but not exactly zero.
            double fractional = (double)i / sampleCount;
            double frequency = 200.0 + (200.0 * fractional);

            double t = i / (double)SampleRate;
            double phase = 2 * Math.PI * frequency * t;

            // Half-sine envelope: silence at start, peak mid, silence at end
            float envelope = (float)Math.Sin(Math.PI * fractional) * 0.22f;
            samples[i] = envelope * (float)Math.Sin(phase);
        }

        return EncodeWav(samples);
    }

    /// <summary>
    /// Low descending double-beep (400 Hz, then 250 Hz) for dictation errors.
    /// </summary>
    private static byte[] GenerateErrorSound()
    {
        // Two quick descending beeps separated by a 40ms gap
        var highNote = GenerateTone(400, 80, 0.3f);
        // 1764 samples. As in the stop sound, it only sets the offset of lowNote.
        var zeroGap = new float[(int)(SampleRate * 40 / 1000f)];
        var lowNote = GenerateTone(250, 80, 0.3f);

        // 3528 + 1764 + 3528 = 8820 samples, or 200 ms.
        var combined = new float[highNote.Length + zeroGap.Length + lowNote.Length];
        highNote.CopyTo(combined, 0);
        lowNote.CopyTo(combined, highNote.Length + zeroGap.Length);

        // Applied once to the whole buffer, so only the outer edges of the pair are shaped.
        ApplyFadeEnvelope(combined, 3, 30);
        return EncodeWav(combined);
    }

    /// <summary>
    /// Descending frequency sweep for cancel - 350→200 Hz over 120ms.
    /// </summary>
    private static byte[] GenerateCancelSound()
    {
        // 5292 samples. The 40 ms fade-out (1764 samples) covers the last third.
        var samples = GenerateFrequencySweep(350, 200, 120, 0.35f);
        ApplyFadeEnvelope(samples, 3, 40);

        return EncodeWav(samples);
    }

    // DSP helpers ───────────────────────────────────────────────────

    private static float[] GenerateTone(double frequencyHz, int durationMs, float volume)
    {
        // The result is truncated. For example, 130 ms gives 44100 × 130 / 1000 = 5733.
        int sampleCount = (int)(SampleRate * durationMs / 1000f);
        var samples = new float[sampleCount];
        const double TwoPi = 2 * Math.PI;

        for (int i = 0; i < sampleCount; i++)
        {
            double t = i / (double)SampleRate;
            double phase = TwoPi * frequencyHz * t;
            samples[i] = volume * (float)Math.Sin(phase);
        }

        return samples;
    }

    private static float[] GenerateFrequencySweep(
        double startHz, double endHz, int durationMs, float volume)
    {
        int sampleCount = (int)(SampleRate * durationMs / 1000f);
        var samples = new float[sampleCount];
        const double TwoPi = 2 * Math.PI;

        for (int i = 0; i < sampleCount; i++)
        {
            double fractional = (double)i / sampleCount;
            // Linear interpolation from startHz at i = 0 toward endHz. endHz itself is never
            // reached.
            double frequency = startHz + (endHz - startHz) * fractional;

            double t = i / (double)SampleRate;
            double phase = TwoPi * frequency * t;
            samples[i] = volume * (float)Math.Sin(phase);
        }

        return samples;
    }

    private static void ApplyFadeEnvelope(
        float[] samples, int fadeInMs, int fadeOutMs)
    {
        // 3 ms gives 132.3, which truncates to 132 samples.
        int fadeInSamples = (int)(SampleRate * fadeInMs / 1000.0);
        int fadeOutSamples = (int)(SampleRate * fadeOutMs / 1000.0);

        // The length bound keeps a fade longer than the buffer from indexing out of range.
        for (int i = 0; i < fadeInSamples && i < samples.Length; i++)
            samples[i] *= i / (float)fadeInSamples;

        for (int i = 0; i < fadeOutSamples && i < samples.Length; i++)
        {
            int sampleIndex = samples.Length - 1 - i;
            // i = 0 lands on the last sample with gain 0, so a faded buffer always ends on a zero
            // sample. Likewise the fade-in zeroes the first sample.
            samples[sampleIndex] *= i / (float)fadeOutSamples;
        }
    }

    /// <summary>
    /// Mix a sample array onto an existing target (adding amplitude).
    /// Mixed signal is allowed to exceed 1.0; the encoder clamps on output.
    /// </summary>
    private static void MixLayer(float[] target, float[] layer, float gain)
    {
        // A layer longer than the target is cut to the target's length.
        int overlapLength = Math.Min(target.Length, layer.Length);
        for (int i = 0; i < overlapLength; i++)
            target[i] += layer[i] * gain;
    }

    /// <summary>
    /// Smoothstep envelope: S(x) = 3x² − 2x³.
    /// Used instead of a linear fade for a softer start and end.
    /// </summary>
    private static void ApplySmoothFadeEnvelope(float[] samples, int fadeInMs, int fadeOutMs)
    {
        int fadeInSamples = (int)(SampleRate * fadeInMs / 1000.0);
        int fadeOutSamples = (int)(SampleRate * fadeOutMs / 1000.0);

        for (int i = 0; i < fadeInSamples && i < samples.Length; i++)
        {
            float fraction = i / (float)fadeInSamples;
            // Smoothstep values: S(0) = 0, S(0.5) = 0.5, S(1) = 1. Here the fraction peaks at
            // (n−1)/n.
            samples[i] *= 3 * fraction * fraction - 2 * fraction * fraction * fraction;
        }

        for (int i = 0; i < fadeOutSamples && i < samples.Length; i++)
        {
            int sampleIndex = samples.Length - 1 - i;
            float fraction = i / (float)fadeOutSamples;
            samples[sampleIndex] *= 3 * fraction * fraction - 2 * fraction * fraction * fraction;
        }
    }

    /// <summary>
    /// Exponential decay: env(t) = e^(−t / τ). Shapes the bell-like timbre.
    /// </summary>
    private static void ApplyExponentialDecay(float[] samples, double tauMs)
    {
        double tauSeconds = tauMs / 1000.0;
        for (int i = 0; i < samples.Length; i++)
        {
            double t = i / (double)SampleRate;
            // At t = τ the gain is e^−1 ≈ 0.368. For a 130 ms tone at τ = 65 ms, the last sample
            // gets about 0.135.
            samples[i] *= (float)Math.Exp(-t / tauSeconds);
        }
    }

    /// <summary>
    /// Encode mono samples as a 16-bit PCM WAV file.
    /// </summary>
    private static byte[] EncodeWav(float[] samples)
    {
        // For 5733 samples this is 11466 data bytes, and the file is 11510 bytes.
        int dataSize = samples.Length * 2; // 16-bit = 2 bytes per sample
        byte[] buf = new byte[44 + dataSize];

        // ── RIFF header ──────────────────────────────────────────
        WriteStr(buf, 0, "RIFF");
        // The RIFF size excludes the first 8 bytes, so 36 + dataSize = file length − 8.
        WriteI32(buf, 4, 36 + dataSize);
        WriteStr(buf, 8, "WAVE");

        // ── fmt chunk ────────────────────────────────────────────
        WriteStr(buf, 12, "fmt ");
        WriteI32(buf, 16, 16);                       // chunk size
        WriteI16(buf, 20, 1);                        // audio format = PCM
        WriteI16(buf, 22, 1);                        // mono
        WriteI32(buf, 24, SampleRate);               // sample rate
        // 44100 × 1 channel × 2 bytes = 88200 bytes per second.
        WriteI32(buf, 28, SampleRate * 1 * 2);       // byte rate
        WriteI16(buf, 32, 2);                        // block align
        WriteI16(buf, 34, 16);                       // bits per sample

        // ── data chunk ───────────────────────────────────────────
        WriteStr(buf, 36, "data");
        WriteI32(buf, 40, dataSize);

        for (int i = 0; i < samples.Length; i++)
        {
            // Clamping before scaling makes mixed overshoot saturate instead of wrapping. −1.0
            // maps to −32767, not −32768.
            short s = (short)(Math.Clamp(samples[i], -1.0f, 1.0f) * 32767f);
            // WAV sample data is little-endian: low byte first.
            buf[44 + i * 2]     = (byte)(s & 0xFF);
            buf[44 + i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }

        return buf;
    }

    private static void WriteStr(byte[] buf, int off, string val)
    {
        // Chunk ids are ASCII, so each char is written as one byte.
        for (int i = 0; i < val.Length; i++)
            buf[off + i] = (byte)val[i];
    }

    private static void WriteI32(byte[] buf, int off, int val)
    {
        // Little-endian, as the RIFF format requires.
        buf[off]     = (byte)(val & 0xFF);
        buf[off + 1] = (byte)((val >> 8) & 0xFF);
        buf[off + 2] = (byte)((val >> 16) & 0xFF);
        buf[off + 3] = (byte)((val >> 24) & 0xFF);
    }

    private static void WriteI16(byte[] buf, int off, short val)
    {
        buf[off]     = (byte)(val & 0xFF);
        buf[off + 1] = (byte)((val >> 8) & 0xFF);
    }
}
