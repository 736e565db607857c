/*
 * Backs a transcript view for one recorded session: LoadAsync fetches the detail from the history
 * service and copies it into bindable properties and the Segments and Speakers collections.
 * Speaker renames are saved through the history service first, then applied to the collections and
 * folded back into the cached detail that export and copy read. Playback toggles through the
 * playback service, with a generation counter and the captured synchronization context so only the
 * latest play clears IsPlaying. Dispose detaches from the service's completion event.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Recording;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.ViewModels.Recording;

public sealed partial class TranscriptViewerViewModel : ObservableObject, IDisposable
{
    private readonly IRecordingHistoryService _history;
    private readonly IAudioPlaybackService _playback;
    private readonly IStoragePathResolver _paths;
    private readonly ILogger<TranscriptViewerViewModel> _logger;
    private readonly SynchronizationContext? _syncContext;
    private RecordingSessionDetail? _detail;
    /// <summary>
    /// Bumped on each play start; a completion carrying an older number is ignored.
    /// </summary>
    private int _playbackGen;

    public ObservableCollection<TranscriptSegment> Segments { get; } = new();
    public ObservableCollection<SpeakerEditViewModel> Speakers { get; } = new();

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string? _language;
    [ObservableProperty] private string _durationDisplay = string.Empty;
    [ObservableProperty] private bool _hasAudio;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public TranscriptViewerViewModel(
        IRecordingHistoryService history,
        IAudioPlaybackService playback,
        IStoragePathResolver paths,
        ILogger<TranscriptViewerViewModel> logger)
    {
        _history = history;
        _playback = playback;
        _paths = paths;
        _logger = logger;
        // Captured at construction so playback callbacks can update IsPlaying on this thread; null
        // when built on a thread without a context.
        _syncContext = SynchronizationContext.Current;
        _playback.PlaybackCompleted += OnPlaybackCompleted;
    }

    public Guid SessionId { get; private set; }

    public async Task LoadAsync(Guid sessionId, CancellationToken ct = default)
    {
        // Set before the fetch, so a missing session keeps the new id while the previously loaded
        // data stays on screen.
        SessionId = sessionId;
        var detail = await _history.GetDetailAsync(sessionId, ct);
        if (detail is null)
        {
            StatusMessage = "Recording not found.";
            return;
        }

        _detail = detail;
        Title = detail.Session.Title;
        Language = detail.Session.Language;
        // For example, 3725 seconds shows as "1:02:05".
        DurationDisplay = TimeSpan.FromSeconds(detail.Session.DurationSec).ToString(@"h\:mm\:ss");
        HasAudio = !string.IsNullOrEmpty(detail.Session.AudioFilePath);

        Segments.Clear();
        foreach (var seg in detail.Segments)
            Segments.Add(seg);

        Speakers.Clear();
        foreach (var sp in detail.Speakers)
            Speakers.Add(new SpeakerEditViewModel(sp.SpeakerId, sp.Label, sp.Origin));
    }

    /// <summary>
    /// Uses the label already edited in the row's view model.
    /// </summary>
    [RelayCommand]
    private Task RenameSpeaker(SpeakerEditViewModel speaker) =>
        RenameSpeakerAsync(speaker.SpeakerId, speaker.Label);

    public async Task RenameSpeakerAsync(int speakerId, string newLabel, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(newLabel))
            return;

        // Persisted first; if this throws, the collections and cached detail stay unchanged.
        await _history.UpdateSpeakerLabelAsync(SessionId, speakerId, newLabel, ct);

        for (var i = 0; i < Segments.Count; i++)
        {
            if (Segments[i].SpeakerId == speakerId)
                Segments[i] = Segments[i] with { SpeakerLabel = newLabel };
        }

        var speaker = Speakers.FirstOrDefault(s => s.SpeakerId == speakerId);
        if (speaker is not null)
            speaker.Label = newLabel;

        if (_detail is not null)
        {
            // Rebuilds the cached detail so exports and copied text reflect the new label.
            _detail = _detail with
            {
                Segments = Segments.ToArray(),
                Speakers = Speakers.Select(s => new Speaker(s.SpeakerId, s.Label, s.Origin)).ToArray(),
            };
        }
    }

    public (string Content, string SuggestedFileName) BuildExport(TranscriptExportFormat format)
    {
        if (_detail is null)
            return (string.Empty, "transcript.txt");

        // Strips any directory part and the last extension, e.g. "Meeting.wav" becomes "Meeting".
        var baseName = Path.GetFileNameWithoutExtension(_detail.Session.Title);
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "transcript";

        return format switch
        {
            TranscriptExportFormat.Markdown => (TranscriptExporter.ToMarkdown(_detail), baseName + ".md"),
            TranscriptExportFormat.Srt => (TranscriptExporter.ToSrt(_detail), baseName + ".srt"),
            TranscriptExportFormat.Vtt => (TranscriptExporter.ToVtt(_detail), baseName + ".vtt"),
            TranscriptExportFormat.Json => (TranscriptExporter.ToJson(_detail), baseName + ".json"),
            _ => (TranscriptExporter.ToPlainText(_detail), baseName + ".txt"),
        };
    }

    public string BuildPlainTextForCopy()
    {
        if (_detail is null)
            return string.Empty;
        return TranscriptExporter.ToPlainText(_detail);
    }

    [RelayCommand]
    private void TogglePlayback()
    {
        if (!HasAudio || _detail?.Session.AudioFilePath is null)
            return;

        // Asks the service rather than the local flag, so a press stops whatever it is playing.
        if (_playback.IsPlaying)
        {
            _playback.Stop();
            IsPlaying = false;
            return;
        }

        var resolved = _paths.ResolveRecordingPath(_detail.Session.AudioFilePath);
        if (string.IsNullOrEmpty(resolved) || !File.Exists(resolved))
        {
            StatusMessage = "Audio file is missing.";
            return;
        }

        IsPlaying = true;
        // Example: play (gen 1), stop, play again (gen 2); when the first task finishes,
        // ResetPlaying(1) is ignored.
        var gen = ++_playbackGen;
        // Not awaited; the continuation runs on the thread pool, logs a fault and clears the flag
        // whatever the outcome.
        _ = _playback.PlayFileAsync(resolved).ContinueWith(t =>
        {
            if (t.IsFaulted)
                _logger.LogWarning(t.Exception, "Playback failed");
            ResetPlaying(gen);
        }, TaskScheduler.Default);
    }

    private void OnPlaybackCompleted() =>
        ResetPlaying(_playbackGen);

    private void ResetPlaying(int gen)
    {
        if (_syncContext is not null)
        {
            // The generation is checked inside the posted callback, so a play started before it
            // runs is left alone.
            _syncContext.Post(_ =>
            {
                if (gen == _playbackGen)
                    IsPlaying = false;
            }, null);
        }
        else if (gen == _playbackGen)
        {
            IsPlaying = false;
        }
    }

    public void Dispose()
    {
        // Only detaches the handler; playback in progress is not stopped.
        _playback.PlaybackCompleted -= OnPlaybackCompleted;
    }
}
