/*
 * Wraps the FFmpeg and ffprobe command-line tools for three jobs: probing a media file, decoding
 * it to raw PCM, and compressing raw PCM into an upload file. Each method resolves the binary
 * through FfmpegPathResolver and adjusts the Linux loader path. It starts the process with
 * redirected pipes and reads stdout and stderr concurrently so neither pipe can fill and stall the
 * child. On cancellation it kills the process tree. Decoding streams stdout into memory.
 * Compression feeds PCM through stdin and writes a uniquely named temporary WebM file whose path
 * passes to the caller, who must delete it.
 */
using System.Diagnostics;
using System.Globalization;
using BrasaVik.Abstractions.Transcription;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Decodes any FFmpeg-supported media file to 16kHz mono 16-bit PCM by piping
/// the FFmpeg process stdout directly into a memory stream — no temporary files.
/// The FFmpeg and ffprobe binaries are located through <see cref="FfmpegPathResolver"/>.
/// </summary>
public sealed class FfmpegMediaDecoder : IMediaDecoder, IMediaCompressor
{
    /// <summary>
    /// Exposed unchanged through SupportedExtensions.
    /// </summary>
    private static readonly string[] _supportedExtensions =
        [".mp3", ".mp4", ".wav", ".m4a", ".ogg", ".opus", ".flac", ".webm", ".aac", ".wma", ".avi", ".mkv", ".mov"];

    private readonly FfmpegPathResolver _paths;
    private readonly ILogger<FfmpegMediaDecoder> _logger;

    public IReadOnlyList<string> SupportedExtensions => _supportedExtensions;

    public FfmpegMediaDecoder(FfmpegPathResolver paths, ILogger<FfmpegMediaDecoder> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task<MediaProbeResult> ProbeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A missing file yields a "no audio" result instead of an exception.
        // DecodeToPcm16kMonoAsync throws in the same situation.
        if (!File.Exists(filePath))
        {
            return new MediaProbeResult(false, TimeSpan.Zero, null);
        }

        var psi = new ProcessStartInfo
        {
            FileName = _paths.ResolveFfprobe(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // These arguments ask ffprobe for the first audio stream's codec type plus the container
        // duration and format name. Output is limited to errors on stderr and key=value lines
        // without section wrappers, such as "codec_type=audio" and "duration=12.500000".
        psi.ArgumentList.Add("-v");
        psi.ArgumentList.Add("error");
        psi.ArgumentList.Add("-select_streams");
        psi.ArgumentList.Add("a:0");
        psi.ArgumentList.Add("-show_entries");
        psi.ArgumentList.Add("stream=codec_type:format=duration,format_name");
        psi.ArgumentList.Add("-of");
        psi.ArgumentList.Add("default=noprint_wrappers=1:nokey=0");
        psi.ArgumentList.Add(filePath);
        ConfigureLibraryPath(psi);

        Process proc;
        try
        {
            // When the binary cannot be found, for example when the resolver falls back to a bare
            // name that is not on PATH, starting it raises Win32Exception or
            // FileNotFoundException. Both are turned into a message that says where to install it.
            proc = Process.Start(psi)
                ?? throw new InvalidOperationException("ffprobe could not be started.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            throw new InvalidOperationException(
                "ffprobe is required for media probing but was not found. " +
                "Bundle it under <app>/ffmpeg/<rid>/ or install it on PATH.",
                ex);
        }

        using (proc)
        {
            string stdout;
            try
            {
                // Both reads start before either is awaited, and before the wait for exit.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync(cancellationToken);
                var stderrTask = proc.StandardError.ReadToEndAsync(cancellationToken);
                stdout = await stdoutTask.ConfigureAwait(false);
                await stderrTask.ConfigureAwait(false);
                await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryKill(proc);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and treated as a file without audio. The result is
                // built from stdout alone; the exit code is not consulted.
                _logger.LogWarning(ex, "ffprobe failed for {File}", filePath);
                return new MediaProbeResult(false, TimeSpan.Zero, null);
            }

            // If the file has no audio stream, no codec_type line is printed, so hasAudio is
            // false.
            var hasAudio = stdout.Contains("codec_type=audio", StringComparison.Ordinal);
            var duration = TimeSpan.Zero;
            string? format = null;
            foreach (var line in stdout.Split('\n'))
            {
                // Lines may end in '\r' after the split on '\n'. The Float style tolerates the
                // trailing whitespace, and Trim handles it for the format name. A value that fails
                // to parse leaves duration at zero.
                if (line.StartsWith("duration=", StringComparison.Ordinal)
                    && double.TryParse(line.AsSpan("duration=".Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                {
                    duration = TimeSpan.FromSeconds(seconds);
                }
                else if (line.StartsWith("format_name=", StringComparison.Ordinal))
                {
                    format = line["format_name=".Length..].Trim();
                }
            }

            return new MediaProbeResult(hasAudio, duration, format);
        }
    }

    public async Task<byte[]> DecodeToPcm16kMonoAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Audio/video file not found: {filePath}", filePath);
        }

        var psi = new ProcessStartInfo
        {
            FileName = _paths.ResolveFfmpeg(),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The output is raw signed 16-bit little-endian mono at 16,000 Hz, written to stdout. Ten
        // seconds of audio therefore comes out as 10 × 16,000 × 2 = 320,000 bytes.
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(filePath);
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("s16le");
        psi.ArgumentList.Add("-acodec");
        psi.ArgumentList.Add("pcm_s16le");
        psi.ArgumentList.Add("-ar");
        psi.ArgumentList.Add("16000");
        psi.ArgumentList.Add("-ac");
        psi.ArgumentList.Add("1");
        psi.ArgumentList.Add("pipe:1");
        ConfigureLibraryPath(psi);

        Process process;
        try
        {
            process = Process.Start(psi)
                ?? throw new InvalidOperationException("FFmpeg is required but could not be started.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            throw new InvalidOperationException(
                "FFmpeg is required for media decoding but was not found. " +
                "Bundle it under <app>/ffmpeg/<rid>/ or install it on PATH.",
                ex);
        }

        using (process)
        {
            using var ms = new MemoryStream();

            try
            {
                // Stdout is copied and stderr is read at the same time, so a chatty stderr cannot
                // block the audio stream.
                var stdoutTask = process.StandardOutput.BaseStream.CopyToAsync(ms, cancellationToken);
                var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
                await stdoutTask.ConfigureAwait(false);
                var stderr = await stderrTask.ConfigureAwait(false);
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

                // A non-zero exit discards any partial output and includes FFmpeg's stderr in the
                // exception.
                if (process.ExitCode != 0)
                {
                    _logger.LogError("FFmpeg exited {Code}: {Err}", process.ExitCode, stderr);
                    throw new InvalidOperationException(
                        $"FFmpeg failed to decode the file (exit code {process.ExitCode}). " +
                        $"Details: {stderr}");
                }
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                throw;
            }

            // A clean exit with zero bytes, such as from a file without an audio track, is still
            // treated as a failure.
            if (ms.Length == 0)
            {
                throw new InvalidOperationException("FFmpeg produced no audio output. The file may be corrupt or contain no audio.");
            }

            return ms.ToArray();
        }
    }

    public async Task<string> CompressPcmForUploadAsync(
        byte[] pcm16kMono, int sampleRate, long maxBytes, CancellationToken cancellationToken = default)
    {
        if (pcm16kMono is null || pcm16kMono.Length == 0)
        {
            throw new InvalidOperationException("No audio to compress for upload.");
        }

        // A fresh GUID in the name keeps concurrent uploads from colliding, and -y lets FFmpeg
        // overwrite the file without prompting.
        var outPath = Path.Combine(Path.GetTempPath(), $"brasavik-upload-{Guid.NewGuid():N}.webm");

        var psi = new ProcessStartInfo
        {
            FileName = _paths.ResolveFfmpeg(),
            RedirectStandardInput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("s16le");
        psi.ArgumentList.Add("-ar");
        psi.ArgumentList.Add(sampleRate.ToString(CultureInfo.InvariantCulture));
        psi.ArgumentList.Add("-ac");
        psi.ArgumentList.Add("1");
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add("pipe:0");
        psi.ArgumentList.Add("-c:a");
        psi.ArgumentList.Add("libopus");
        psi.ArgumentList.Add("-b:a");
        // At 32 kbit/s, Opus produces about 4,000 bytes per second, so a 25,000,000-byte limit
        // corresponds to roughly 6,250 seconds (about 104 minutes) before container overhead.
        psi.ArgumentList.Add("32k");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("webm");
        psi.ArgumentList.Add(outPath);
        ConfigureLibraryPath(psi);

        Process process;
        try
        {
            process = Process.Start(psi)
                ?? throw new InvalidOperationException("FFmpeg is required but could not be started.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            throw new InvalidOperationException(
                "FFmpeg is required for cloud audio compression but was not found. " +
                "Bundle it under <app>/ffmpeg/<rid>/ or install it on PATH.",
                ex);
        }

        using (process)
        {
            try
            {
                // The stderr read starts before stdin is written, so FFmpeg cannot stall on a full
                // stderr pipe while this method is still blocked feeding it audio.
                var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
                await process.StandardInput.BaseStream.WriteAsync(pcm16kMono.AsMemory(), cancellationToken)
                    .ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Closing stdin signals end of input. Without it, FFmpeg keeps waiting for more
                // data and never exits.
                process.StandardInput.Close();

                var stderr = await stderrTask.ConfigureAwait(false);
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

                if (process.ExitCode != 0)
                {
                    // A failed encode may leave a partial file, so it is removed before the
                    // exception is thrown.
                    TryDelete(outPath);
                    _logger.LogError("FFmpeg compress exited {Code}: {Err}", process.ExitCode, stderr);
                    throw new InvalidOperationException(
                        $"FFmpeg failed to compress audio for upload (exit code {process.ExitCode}). Details: {stderr}");
                }
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                TryDelete(outPath);
                throw;
            }
            catch (IOException ex)
            {
                TryKill(process);
                TryDelete(outPath);
                throw new InvalidOperationException("FFmpeg pipe failed during audio compression.", ex);
            }
        }

        // This check runs after the process has exited and been disposed. A clean exit that wrote
        // nothing is still rejected.
        var fi = new FileInfo(outPath);
        if (!fi.Exists || fi.Length == 0)
        {
            TryDelete(outPath);
            throw new InvalidOperationException("FFmpeg produced no compressed audio output.");
        }

        // The oversized file is deleted before throwing, so the caller only ever receives a path
        // to a file within the limit.
        if (fi.Length > maxBytes)
        {
            TryDelete(outPath);
            _logger.LogWarning(
                "Compressed audio is {ActualBytes} bytes, over the {MaxBytes}-byte cloud upload limit; " +
                "cloud diarization has no chunking, so this recording can only be transcribed locally",
                fi.Length, maxBytes);
            throw new InvalidOperationException(
                $"Compressed audio is {fi.Length / 1_000_000.0:F1} MB, over the {maxBytes / 1_000_000.0:F0} MB cloud upload limit. " +
                "Recordings this long aren't yet supported for cloud diarization — use a local model for very long files.");
        }

        return outPath;
    }

    /// <summary>
    /// Self-contained ffmpeg/ffprobe resolved from the bundled <c>ffmpeg/&lt;rid&gt;</c>
    /// folder (or installed per-user) vendor libavcodec/libswresample/libogg etc.
    /// next to the binary instead of using the system ones, which can come from a
    /// different ffmpeg release (different sonames/versions) and fail to load. Point
    /// the dynamic loader at the resolved binary's folder so the vendored libs win.
    /// No-op on Windows/macOS, where DLLs/dylibs are loaded relative to the exe.
    /// </summary>
    private static void ConfigureLibraryPath(ProcessStartInfo psi)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        // The resolver's last fallback is a bare executable name, which is not rooted. In that
        // case the loader path is left untouched.
        if (!Path.IsPathRooted(psi.FileName))
        {
            return; // system ffmpeg on PATH — leave the loader path untouched
        }

        var dir = Path.GetDirectoryName(psi.FileName);
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }

        var existing = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
        // The binary's folder is prepended so it is searched first, and any existing entries are
        // kept after it. For example, an existing "/usr/lib" becomes
        // "<app>/ffmpeg/linux-x64:/usr/lib".
        psi.Environment["LD_LIBRARY_PATH"] = string.IsNullOrEmpty(existing) ? dir : dir + ":" + existing;
    }

    /// <summary>
    /// Kills an FFmpeg process and its entire process tree, so a running
    /// decode stops immediately rather than leaving an orphan process behind.
    /// </summary>
    private void TryKill(Process proc)
    {
        try
        {
            // The process can exit between this check and the kill. The exception that race causes
            // is caught and only logged.
            if (!proc.HasExited)
            {
                proc.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to kill ffmpeg/ffprobe on cancellation");
        }
    }

    /// <summary>
    /// This never throws, so the cleanup in the error paths above cannot hide the exception they
    /// rethrow.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to delete temp upload file {Path}", path);
        }
    }
}
