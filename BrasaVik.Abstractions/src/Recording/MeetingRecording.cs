/*
 * Immutable records carry the options, progress and outcome of a long-form transcription, and
 * RecordingSessionDetail bundles a mutable RecordingSession with its transcript segments and
 * speakers. No logic runs here, so the defaults below decide any value a caller leaves out.
 */
using BrasaVik.Abstractions.Workspaces;
using System;
using System.Collections.Generic;

namespace BrasaVik.Abstractions.Recording;

/// <param name="Language">Language code, or <c>"auto"</c> for automatic detection.</param>
public sealed record MeetingStartOptions(
    Guid? WorkspaceId = null,
    bool DiarizationEnabled = true,
    string Language = "auto",
    Guid? OverrideModelId = null);

/// <summary>
/// Unlike MeetingStartOptions, Language may be null here; when omitted, diarization is on, the
/// strategy is Hybrid, the mode is Local and no speaker count is given.
/// </summary>
public sealed record LongFormRequest(
    IReadOnlyList<AudioTrack> Tracks,
    string? Language,
    Guid? OverrideModelId,
    Workspace? Workspace,
    bool DiarizationEnabled = true,
    DiarizationStrategy Strategy = DiarizationStrategy.Hybrid,
    TranscriptionMode Mode = TranscriptionMode.Local,
    int? SpeakerCount = null);

public sealed record LongFormProgress(double Fraction, string Phase);

public sealed record LongFormResult(
    IReadOnlyList<TranscriptSegment> Segments,
    IReadOnlyList<Speaker> Speakers,
    string DetectedLanguage,
    TimeSpan AudioDuration,
    TimeSpan ProcessingTime,
    bool MlDiarizationUsed,
    string? Note);

public sealed class RecordingSession
{
    /// <summary>
    /// Each new session gets a fresh Id and, below, the current UTC time; both setters let stored
    /// values replace them.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Title { get; set; } = string.Empty;

    public RecordingType Type { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public double DurationSec { get; set; }

    public string? Language { get; set; }

    public TranscriptionMode ProcessingMode { get; set; }

    /// <summary>
    /// A new session starts as Processing until its status is set otherwise.
    /// </summary>
    public RecordingStatus Status { get; set; } = RecordingStatus.Processing;

    public string? AudioFilePath { get; set; }

    public string? SourceFilePath { get; set; }

    public string? Error { get; set; }

    public int SpeakerCount { get; set; }
}

public sealed record RecordingSessionDetail(
    RecordingSession Session,
    IReadOnlyList<TranscriptSegment> Segments,
    IReadOnlyList<Speaker> Speakers);
