using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Abstractions.Workspaces;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Recording;

/// <summary>
/// Imports an audio or video file: probe and decode to 16 kHz mono through the media decoder,
/// transcribe it with the long-form engine (diarized from the one mixed track) and store it as a
/// FileImport recording. The session is stored as Processing before transcription starts, so the
/// history lists it at once; a failure or cancellation leaves it marked Failed or Canceled.
/// </summary>
public sealed class FileImportTranscriptionService : IFileImportTranscriptionService
{
    private readonly IMediaDecoder _decoder;
    private readonly ILongFormTranscriptionServiceFactory _engines;
    private readonly IRecordingHistoryService _history;
    private readonly ISettingsService _settings;
    private readonly ILogger<FileImportTranscriptionService> _logger;
    private readonly IWorkspaceService? _workspaces;
    private int _running;

    public FileImportTranscriptionService(IMediaDecoder decoder, ILongFormTranscriptionServiceFactory engines,
        IRecordingHistoryService history, ISettingsService settings, ILogger<FileImportTranscriptionService> logger,
        IWorkspaceService? workspaces = null)
    {
        _decoder = decoder;
        _engines = engines;
        _history = history;
        _settings = settings;
        _logger = logger;
        _workspaces = workspaces;
    }

    public IReadOnlyList<string> SupportedExtensions => _decoder.SupportedExtensions;

    public bool IsTranscribing => Volatile.Read(ref _running) > 0;

    public async Task<Guid> ImportAsync(string filePath, FileImportOptions options,
        IProgress<LongFormProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The extension is lowercased before the lookup, so ".MP4" matches a listed ".mp4".
        if (!SupportedExtensions.Contains(Path.GetExtension(filePath).ToLowerInvariant()))
            throw new NotSupportedException($"Files of type '{Path.GetExtension(filePath)}' cannot be imported.");
        var probe = await _decoder.ProbeAsync(filePath, cancellationToken).ConfigureAwait(false);
        if (!probe.HasAudio)
            throw new InvalidOperationException($"'{Path.GetFileName(filePath)}' has no audio stream.");

        var mode = options.UseCloudDiarization ? TranscriptionMode.Platform : TranscriptionMode.Local;
        var session = new RecordingSession
        {
            Title = Path.GetFileNameWithoutExtension(filePath),
            Type = RecordingType.FileImport,
            DurationSec = probe.Duration.TotalSeconds,
            Language = options.Language,
            ProcessingMode = mode,
            SourceFilePath = Path.GetFullPath(filePath),
        };
        // The counter is raised only once the file has passed the type and audio checks, and the
        // finally lowers it. Overlapping imports each count, so IsTranscribing stays true until
        // the last one ends.
        Interlocked.Increment(ref _running);
        try
        {
            await _history.SaveSessionAsync(session, [], [], cancellationToken).ConfigureAwait(false);
            progress?.Report(new LongFormProgress(0, "decode"));
            var pcm = await _decoder.DecodeToPcm16kMonoAsync(filePath, cancellationToken).ConfigureAwait(false);
            var workspace = options.WorkspaceId is Guid wid && _workspaces is not null
                ? await _workspaces.GetWorkspaceAsync(wid).ConfigureAwait(false) : null;
            // As for meetings, "Tell speakers apart" off in Recordings settings turns diarization off.
            var diarize = options.DiarizationEnabled && (await _settings.LoadAsync().ConfigureAwait(false)).Recording.DiarizationEnabled;
            // The file becomes one mixed track tagged System, so any speaker separation comes from
            // diarization within that single track.
            var request = new LongFormRequest([new AudioTrack(pcm, SpeakerOrigin.System, Path.GetFileName(filePath))],
                options.Language, options.OverrideModelId, workspace, diarize,
                DiarizationStrategy.Hybrid, mode, options.SpeakerCount);
            var engine = await _engines.GetServiceAsync(mode).ConfigureAwait(false);
            var result = await engine.TranscribeAsync(request, progress, cancellationToken).ConfigureAwait(false);

            session.Language = result.DetectedLanguage;
            // The decoded audio's duration replaces the probe estimate, which only stands while
            // the session is Processing.
            session.DurationSec = result.AudioDuration.TotalSeconds;
            session.SpeakerCount = result.Speakers.Count;
            session.Status = RecordingStatus.Completed;
            // CancellationToken.None means a cancellation arriving after transcription cannot
            // discard a finished result.
            await _history.SaveSessionAsync(session, result.Segments, result.Speakers, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("Imported {File} as {Id}: {Segments} segments", filePath, session.Id, result.Segments.Count);
            return session.Id;
        }
        catch (Exception ex)
        {
            var canceled = ex is OperationCanceledException;
            if (!canceled) _logger.LogWarning(ex, "Import of {File} failed", filePath);
            // CancellationToken.None lets the Canceled or Failed status be written even when the
            // caller's token has fired. A canceled import stores no error message.
            await _history.UpdateStatusAsync(session.Id, canceled ? RecordingStatus.Canceled : RecordingStatus.Failed,
                canceled ? null : ex.Message, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _running);
        }
    }
}
