/*
 * Buffers raw and gain-adjusted audio samples, plus per-frame voice-detection values, in memory
 * while capture is enabled. A flush writes them out as two WAV files and a CSV, then empties the
 * buffers. Speech-recognition input and its transcript can also be saved at any time, whether or
 * not capture is enabled. Files go to a per-user debug folder and are named by a millisecond
 * timestamp.
 */
using BrasaVik.Abstractions.Asr;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Pipeline;

public class PipelineDebugCapture
{
    private readonly ILogger<PipelineDebugCapture> _logger;
    private List<float>? _rawSamples;
    private List<float>? _gainedSamples;
    /// <summary>
    /// One entry per voice-detection frame; SaveVadFiles turns Frame into a time offset.
    /// </summary>
    private List<(int Frame, float RawProb, float Smoothed, float Rms, float Gain)>? _probLog;
    /// <summary>
    /// Every WAV written here is declared as 16 kHz, mono, 16-bit PCM, and the same rate converts
    /// byte counts and frame numbers into time.
    /// </summary>
    private const int SampleRate = 16000;

    public PipelineDebugCapture(ILogger<PipelineDebugCapture> logger) => _logger = logger;

    /// <summary>
    /// Enabled simply means the buffers exist. Enabling again keeps the samples already collected,
    /// and disabling drops them.
    /// </summary>
    public bool IsEnabled
    {
        get => _rawSamples != null;
        set
        {
            if (value && _rawSamples == null)
            {
                _rawSamples = [];
                _gainedSamples = [];
                _probLog = [];
                _logger.LogInformation("Pipeline debug capture enabled");
            }
            else if (!value)
            {
                _rawSamples = null;
                _gainedSamples = null;
                _probLog = null;
            }
        }
    }

    /// <summary>
    /// Each gained sample is stored with the raw sample at the same index, so gainedSamples must be
    /// at least as long as rawSamples.
    /// </summary>
    public void RecordAudioFrame(ReadOnlySpan<float> rawSamples, ReadOnlySpan<float> gainedSamples)
    {
        if (_rawSamples == null) return;
        for (int i = 0; i < rawSamples.Length; i++)
        {
            _rawSamples.Add(rawSamples[i]);
            _gainedSamples!.Add(gainedSamples[i]);
        }
    }

    public void RecordProbability(int frame, float rawProb, float smoothed, float rms, float gain)
    {
        _probLog?.Add((frame, rawProb, smoothed, rms, gain));
    }

    /// <summary>
    /// Buffers are cleared after saving even if the save failed, because SaveVadFiles logs errors
    /// instead of throwing them.
    /// </summary>
    public void FlushVadCapture(int vadFrameSize)
    {
        // Does nothing when capture is off or no samples were recorded.
        if (_rawSamples is not { Count: > 0 }) return;
        SaveVadFiles(vadFrameSize);
        _rawSamples.Clear();
        _gainedSamples!.Clear();
        _probLog!.Clear();
    }

    /// <summary>
    /// pcmAudio is written as-is after the WAV header, so it should already be 16-bit mono 16 kHz.
    /// Failures are logged, not thrown.
    /// </summary>
    public void SaveTranscription(byte[] pcmAudio, TranscriptionResult transcription)
    {
        try
        {
            var dir = GetDebugDirectory();
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

            var audioPath = Path.Combine(dir, $"asr_input_{ts}.wav");
            WritePcmWav(audioPath, pcmAudio);
            _logger.LogInformation("Debug: saved trimmed ASR input ({Bytes} bytes, {Duration}) to {Path}",
                pcmAudio.Length, TimeSpan.FromSeconds(pcmAudio.Length / 2.0 / SampleRate), audioPath);

            var transcriptPath = Path.Combine(dir, $"asr_transcript_{ts}.txt");
            File.WriteAllText(transcriptPath, string.Join(Environment.NewLine,
                $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                $"Language: {transcription.Language}",
                $"Duration: {transcription.Duration}",
                $"AvgLogProb: {transcription.AverageLogProbability:F4}",
                $"AudioBytes: {pcmAudio.Length}",
                "",
                transcription.Text));
            _logger.LogInformation("Debug: saved transcript ({Length} chars) to {Path}",
                transcription.Text.Length, transcriptPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save debug transcription files");
        }
    }

    public void Clear() { _rawSamples?.Clear(); _gainedSamples?.Clear(); _probLog?.Clear(); }

    private void SaveVadFiles(int vadFrameSize)
    {
        try
        {
            var dir = GetDebugDirectory();
            // Files are named only to the millisecond, so two saves in the same millisecond
            // overwrite each other.
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

            var rawPath = Path.Combine(dir, $"vad_raw_{ts}.wav");
            WriteFloatWav(rawPath, _rawSamples!);
            _logger.LogInformation("Debug: saved raw audio ({Samples} samples) to {Path}",
                _rawSamples!.Count, rawPath);

            var gainedPath = Path.Combine(dir, $"vad_gained_{ts}.wav");
            WriteFloatWav(gainedPath, _gainedSamples!);
            _logger.LogInformation("Debug: saved gained audio ({Samples} samples) to {Path}",
                _gainedSamples!.Count, gainedPath);

            var csvPath = Path.Combine(dir, $"vad_probs_{ts}.csv");
            using var csv = new StreamWriter(csvPath);
            csv.WriteLine("frame,time_ms,raw_prob,smoothed_prob,rms,gain");
            foreach (var (frame, rawProb, smoothed, rms, gain) in _probLog!)
            {
                // Converts a frame index to milliseconds, for example frame 10 with 512-sample
                // frames gives 10 * 512 * 1000 / 16000 = 320.0 ms.
                double timeMs = frame * vadFrameSize * 1000.0 / SampleRate;
                csv.WriteLine($"{frame},{timeMs:F1},{rawProb:F6},{smoothed:F6},{rms:F6},{gain:F1}");
            }
            _logger.LogInformation("Debug: saved probability log ({Frames} frames) to {Path}",
                _probLog.Count, csvPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save VAD debug files");
        }
    }

    private static string GetDebugDirectory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik", "debug");
        // Creates the folder if it is missing and does nothing if it already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void WriteFloatWav(string path, List<float> samples)
    {
        // Two bytes per output sample, because each float becomes a 16-bit value.
        var dataLen = samples.Count * 2;
        using var fs = new FileStream(path, FileMode.Create);
        using var w = new BinaryWriter(fs);
        // The RIFF size is the 36 header bytes after this field plus the data length.
        w.Write("RIFF"u8); w.Write(36 + dataLen);
        w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16);
        // Format 1 (PCM) and 1 channel, followed by the byte rate (32000) and a 2-byte block per
        // sample.
        w.Write((short)1); w.Write((short)1);
        w.Write(SampleRate); w.Write(SampleRate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataLen);
        // Scales the nominal -1 to 1 range to 16-bit. Out-of-range input is clamped, for example
        // -1.5 becomes -32768, and the cast truncates fractions.
        foreach (var s in samples) { var v = (short)Math.Clamp(s * 32767f, -32768, 32767); w.Write(v); }
    }

    private static void WritePcmWav(string path, byte[] pcmBytes)
    {
        using var fs = new FileStream(path, FileMode.Create);
        using var w = new BinaryWriter(fs);
        w.Write("RIFF"u8); w.Write(36 + pcmBytes.Length);
        w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1);
        w.Write(SampleRate); w.Write(SampleRate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcmBytes.Length);
        w.Write(pcmBytes);
    }
}
