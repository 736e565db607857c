using System.Diagnostics;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Transcription;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Plain-text transcription of a media file (History's re-transcription): decode to 16 kHz mono,
/// run the local long-form engine without diarization, join the segments into prose (or
/// [HH:MM:SS]-stamped 30-second blocks) and optionally write a .txt next to the source.
/// </summary>
public sealed class FileTranscriptionService : IFileTranscriptionService
{
    private readonly IMediaDecoder _decoder;
    private readonly ILongFormTranscriptionServiceFactory _engines;
    private readonly ILogger<FileTranscriptionService> _logger;

    public FileTranscriptionService(IMediaDecoder decoder, ILongFormTranscriptionServiceFactory engines,
        ILogger<FileTranscriptionService> logger)
    {
        _decoder = decoder;
        _engines = engines;
        _logger = logger;
    }

    public IReadOnlyList<string> SupportedExtensions => _decoder.SupportedExtensions;

    public Task<FileTranscriptionResult> TranscribeFileAsync(string filePath, FileTranscriptionOptions? options = null,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => TranscribeAsync(filePath, null, options ?? new FileTranscriptionOptions(), progress, cancellationToken);

    public Task<FileTranscriptionResult> TranscribeFileAsync(string filePath, Guid overrideModelId,
        FileTranscriptionOptions? options = null, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => TranscribeAsync(filePath, overrideModelId, options ?? new FileTranscriptionOptions(), progress, cancellationToken);

    private async Task<FileTranscriptionResult> TranscribeAsync(string filePath, Guid? modelId, FileTranscriptionOptions options,
        IProgress<double>? progress, CancellationToken ct)
    {
        // This check fails fast before any decoding.
        if (!File.Exists(filePath)) throw new FileNotFoundException("The file to transcribe does not exist.", filePath);
        var sw = Stopwatch.StartNew();
        var pcm = await _decoder.DecodeToPcm16kMonoAsync(filePath, ct).ConfigureAwait(false);
        var engine = await _engines.GetServiceAsync(TranscriptionMode.Local).ConfigureAwait(false);
        // The whole file is one track of System origin with diarization off.
        var request = new LongFormRequest([new AudioTrack(pcm, SpeakerOrigin.System, null)],
            options.Language, modelId, null, DiarizationEnabled: false);
        var result = await engine.TranscribeAsync(request,
            progress is null ? null : new Progress<LongFormProgress>(p => progress.Report(p.Fraction)), ct).ConfigureAwait(false);

        var text = options.TimestampSegments
            ? string.Join(Environment.NewLine, result.Segments.GroupBy(s => (int)(s.StartMs / 30000)).Select(g =>
                $"[{TimeSpan.FromSeconds(g.Key * 30):hh\\:mm\\:ss}] {string.Join(" ", g.Select(s => s.Text.Trim()))}"))
            : string.Join(" ", result.Segments.Select(s => s.Text.Trim()).Where(t => t.Length > 0));
        if (options.SaveToFile)
        {
            // By default the output goes to a Transcribed folder beside the source. A .txt of the
            // same name there is overwritten.
            var dir = options.OutputDirectory ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath))!, "Transcribed");
            Directory.CreateDirectory(dir);
            var output = Path.Combine(dir, Path.GetFileNameWithoutExtension(filePath) + ".txt");
            await File.WriteAllTextAsync(output, text, ct).ConfigureAwait(false);
            _logger.LogInformation("Transcript written to {Output}", output);
        }
        return new FileTranscriptionResult(filePath, text, result.DetectedLanguage, result.AudioDuration, sw.Elapsed,
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Count(w => !w.StartsWith('[')));
    }
}
