using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;
using Concentus;
using Concentus.Oggfile;
using Concentus.Enums;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Saves dictation recordings as Opus-compressed .ogg files.
/// Audio is processed through a gentle normalization pass to
/// compensate for low microphone gain.
/// Files are organized by year-month/day in the recordings directory.
/// </summary>
public sealed class AudioRecordingSaver : IAudioRecordingSaver
{
    /// <summary>
    /// Input is 16 kHz mono 16-bit PCM, so one second is 32000 bytes; the encoder is built for the
    /// same rate and channel count.
    /// </summary>
    private const int SampleRate = 16000;
    private const int Channels = 1;
    private const int OpusBitrate = 48000;

    // Gentle normalization — lift low-gain recordings without hard clipping
    private const float TargetRmsLinear = 0.1585f;
    /// <summary>
    /// Below this RMS the gain would be huge (0.1585 / 0.001 ≈ 158x), so normalization is skipped
    /// and the audio is left as is.
    /// </summary>
    private const float MinRmsForNormalization = 0.001f; // don't amplify very quiet audio

    private readonly ILogger<AudioRecordingSaver> _logger;
    private readonly IStoragePathResolver _resolver;
    private readonly IFileTrashService? _trashService;

    public AudioRecordingSaver(IStoragePathResolver resolver, ILogger<AudioRecordingSaver> logger, IFileTrashService? trashService = null)
    {
        _resolver = resolver;
        _logger = logger;
        _trashService = trashService;
    }

    public string? Save(Guid transactionId, byte[] pcmAudio)
    {
        // 16000 bytes of 16-bit mono at 16 kHz is 8000 samples, i.e. half a second.
        if (pcmAudio.Length < SampleRate) // skip audio under half a second
        {
            _logger.LogDebug("Audio too short ({Bytes} bytes), skipping recording save", pcmAudio.Length);
            return null;
        }

        try
        {
            // The folder date is taken in UTC, so a recording near midnight may land under the
            // neighbouring local day.
            var now = DateTime.UtcNow;
            var relativePath = Path.Combine(
                now.ToString("yyyy-MM"),
                now.ToString("dd"),
                $"{transactionId}.ogg");

            var filePath = _resolver.ResolveRecordingPath(relativePath);
            // Creates the year-month/day folders; the encoder's FileStream fails if they are
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            // Convert bytes → normalized float32 → int16 samples
            var sampleCount = pcmAudio.Length / sizeof(short);
            var floatSamples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                // Little-endian 16-bit samples; an odd trailing byte is dropped by the integer
                // division above.
                var sample = (short)(pcmAudio[i * 2] | (pcmAudio[i * 2 + 1] << 8));
                floatSamples[i] = sample / 32768f;
            }
            Normalize(floatSamples);
            var pcmSamples = new short[sampleCount];
            for (int i = 0; i < sampleCount; i++)
                pcmSamples[i] = (short)Math.Clamp(floatSamples[i] * 32767f, -32768f, 32767f);

            // Encode to Opus
            EncodeOpus(pcmSamples, filePath);

            var fileSize = new FileInfo(filePath).Length;
            var duration = sampleCount / (float)SampleRate;
            _logger.LogInformation(
                "Saved recording: {Path} ({Size:F0} KB, {Duration:F1}s, Opus {Bitrate}kbps)",
                filePath, fileSize / 1024.0, duration, OpusBitrate / 1000);

            // The relative path is returned so callers store it and later pass it back to Delete.
            return relativePath;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save recording for transaction {Id}", transactionId);
            // Any failure returns null, the same as too-short audio, so callers cannot tell the
            // two apart.
            return null;
        }
    }

    public void Delete(string relativeAudioPath)
    {
        var filePath = _resolver.ResolveRecordingPath(relativeAudioPath);
        // Missing files are ignored and delete errors are only logged, so Delete never throws for
        // file system problems.
        if (string.IsNullOrEmpty(filePath)) return;
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger.LogDebug("Deleted recording: {Path}", filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete recording: {Path}", filePath);
        }
    }

    public void DeleteAll()
    {
        var dir = _resolver.RecordingsDirectory;
        if (!Directory.Exists(dir)) return;

        // Move the whole directory to the system recycling bin if possible
        if (_trashService is not null && _trashService.TryMoveToTrash(dir))
        {
            // The recordings directory itself was moved — recreate it
            try { Directory.CreateDirectory(dir); } catch { }
            _logger.LogInformation("Moved recordings directory to trash: {Dir}", dir);
            return;
        }

        // Fallback: manual iterative delete (cleans up empty dirs too)
        _logger.LogWarning("Trash service unavailable — permanently deleting recordings in {Dir}", dir);
        try
        {
            // Only .ogg files are removed; other files keep their folders from being pruned below.
            foreach (var f in Directory.EnumerateFiles(dir, "*.ogg", SearchOption.AllDirectories))
            {
                try { File.Delete(f); } catch { }
            }
            // Clean up empty subdirectories (deepest first)
            CleanEmptySubdirectories(dir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear recordings directory");
        }
    }

    private static void CleanEmptySubdirectories(string rootDir)
    {
        try
        {
            var dirs = Directory.EnumerateDirectories(rootDir, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length);
            foreach (var dir in dirs)
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    try { Directory.Delete(dir); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Compute RMS and peak, scale to target RMS with a peak ceiling of 0.85,
    /// soft-knee compress to prevent distortion.
    /// </summary>
    private static void Normalize(float[] samples)
    {
        double sumSquares = 0;
        float peak = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            sumSquares += samples[i] * samples[i];
            var abs = MathF.Abs(samples[i]);
            if (abs > peak) peak = abs;
        }

        // RMS over the whole recording; e.g. an RMS of 0.02 gives a gain of about 7.9.
        var rms = (float)Math.Sqrt(sumSquares / samples.Length);
        if (rms < MinRmsForNormalization) return; // too quiet to normalize

        var gainFactor = TargetRmsLinear / rms;

        // Peak ceiling: ~-1.4dB (0.85x)
        const float peakCeiling = 0.85f;
        // The gain is capped so the loudest sample lands at 0.85; e.g. peak 0.2 with gain 7.9
        // would give 1.58, so gain becomes 4.25.
        if (peak * gainFactor > peakCeiling && peak > MinRmsForNormalization)
            gainFactor = peakCeiling / peak;

        // Apply gain with soft-knee compression above 50% to prevent clipping
        for (int i = 0; i < samples.Length; i++)
        {
            var scaled = samples[i] * gainFactor;
            // Linear below the knee, compressed above
            if (scaled > -0.5f && scaled < 0.5f)
                samples[i] = scaled;
            else
            {
                // Smooth tanh compression above knee
                var sign = MathF.Sign(scaled);
                var abs = MathF.Abs(scaled);
                // Continuous at the knee: abs 0.5 maps to 0.5, abs 0.85 maps to about 0.83.
                samples[i] = sign * (0.5f + 0.5f * MathF.Tanh((abs - 0.5f) / 0.5f));
            }
        }
    }

    /// <summary>
    /// Encode int16 PCM samples to an Opus-in-Ogg file using Concentus.
    /// </summary>
    private void EncodeOpus(short[] pcmSamples, string outputPath)
    {
        using var encoder = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = OpusBitrate;
        encoder.Complexity = 5;
        encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE; // optimized for speech
        encoder.UseVBR = true;

        using var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
        // Finish must run to write the closing Ogg page; the trailing true argument is passed to
        // the writer as given.
        var oggWriter = new OpusOggWriteStream(encoder, outputStream, new OpusTags(), SampleRate, 0, true);
        oggWriter.WriteSamples(pcmSamples, 0, pcmSamples.Length);
        oggWriter.Finish();
    }
}
