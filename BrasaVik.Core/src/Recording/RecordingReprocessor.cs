/*
 * Runs one re-transcription of a stored session. It loads the session detail, finds the audio,
 * marks the session Processing, decodes and transcribes the audio, and then saves the result
 * through the history service. Because that save goes through SaveSessionAsync, it also triggers
 * retention pruning and the change notification. On any failure, including cancellation, the
 * session's earlier status and error are written back and the exception is rethrown, so the stored
 * transcript is not replaced.
 */
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Abstractions.Workspaces;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Recording;

/// <summary>
/// Re-transcribes a stored recording through the long-form batch engine and replaces its
/// transcript. The session's audio is decoded to a single 16 kHz mono track. The engine
/// transcribes it with diarization, and the result replaces the old segments and speakers.
/// </summary>
public sealed class RecordingReprocessor : IRecordingReprocessor
{
    private readonly ILongFormTranscriptionServiceFactory _engineFactory;
    private readonly IMediaDecoder _decoder;
    private readonly IRecordingHistoryService _history;
    private readonly IStoragePathResolver _paths;
    private readonly ILogger<RecordingReprocessor> _logger;

    public RecordingReprocessor(
        ILongFormTranscriptionServiceFactory engineFactory,
        IMediaDecoder decoder,
        IRecordingHistoryService history,
        IStoragePathResolver paths,
        ILogger<RecordingReprocessor> logger)
    {
        _engineFactory = engineFactory;
        _decoder = decoder;
        _history = history;
        _paths = paths;
        _logger = logger;
    }

    public async Task ReprocessAsync(
        Guid sessionId,
        TranscriptionMode mode,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var detail = await _history.GetDetailAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Recording session {sessionId} was not found.");
        var session = detail.Session;
        var priorError = session.Error;
        // A session that is already Processing, for example one left over from an interrupted run,
        // is restored as Stopped on failure so it does not stay stuck in Processing.
        var restoreStatus = session.Status == RecordingStatus.Processing
            ? RecordingStatus.Stopped
            : session.Status;

        var audioPath = ResolveAudioPath(session);
        // This check runs before the status changes, so a missing file throws without touching the
        // stored session.
        if (audioPath is null || !File.Exists(audioPath))
        {
            throw new InvalidOperationException(
                $"No audio is available to re-transcribe session {sessionId} (file imports keep the source path; meetings keep audio only when enabled).");
        }

        // From this point on, every exit path either saves the session as Completed or restores
        // the earlier status in the catch below.
        await _history.UpdateStatusAsync(sessionId, RecordingStatus.Processing, null, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var pcmTrack = await _decoder.DecodeToPcm16kMonoAsync(audioPath, cancellationToken).ConfigureAwait(false);

            // The whole decoded file is sent as a single track with System origin and ChannelOnly
            // strategy, even though diarization is enabled.
            var request = new LongFormRequest(
                new[] { new AudioTrack(pcmTrack, SpeakerOrigin.System, "Audio") },
                null,
                null,
                Workspace: null,
                DiarizationEnabled: true,
                Strategy: DiarizationStrategy.ChannelOnly,
                Mode: mode);

            var engine = await _engineFactory.GetServiceAsync(mode).ConfigureAwait(false);
            var result = await engine.TranscribeAsync(request, progress, cancellationToken).ConfigureAwait(false);

            // The session object taken from the detail is changed in place and saved whole, so any
            // field not set here keeps its loaded value.
            session.ProcessingMode = mode;
            session.Language = result.DetectedLanguage;
            session.DurationSec = result.AudioDuration.TotalSeconds;
            session.SpeakerCount = result.Speakers.Count;
            session.Status = RecordingStatus.Completed;
            session.Error = null;
            // Saving through the history service also runs retention pruning and raises
            // RecordingsChanged.
            await _history.SaveSessionAsync(session, result.Segments, result.Speakers, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Re-transcribed session {Id} via {Mode}: {Segments} segments, {Speakers} speakers",
                sessionId, mode, result.Segments.Count, result.Speakers.Count);
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                _logger.LogInformation("Re-transcription of session {Id} was canceled", sessionId);
            }
            else
            {
                _logger.LogWarning(ex, "Re-transcription of session {Id} failed; keeping the existing transcript", sessionId);
            }

            // Restore the session's prior state: the old transcript is still in the database.
            await _history.UpdateStatusAsync(sessionId, restoreStatus, priorError, CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The source file for file imports; the meeting WAV otherwise (when the user kept audio).
    /// </summary>
    private string? ResolveAudioPath(RecordingSession session)
    {
        // A source file path takes priority over kept meeting audio and is used exactly as stored,
        // while AudioFilePath is first passed through ResolveRecordingPath.
        if (!string.IsNullOrEmpty(session.SourceFilePath))
        {
            return session.SourceFilePath;
        }

        return string.IsNullOrEmpty(session.AudioFilePath)
            ? null
            : _paths.ResolveRecordingPath(session.AudioFilePath);
    }
}
