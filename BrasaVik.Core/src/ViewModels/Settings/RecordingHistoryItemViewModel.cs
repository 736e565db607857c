/*
 * Turns a finished recording session into one history row. From copies the session's id, type,
 * creation time and status, and builds a display subtitle from its duration, speaker count and any
 * status other than Completed. Kind and Badge are both derived from Type. Title is the only
 * property that can change after creation.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.ViewModels.Settings;

/// <summary>
/// History row adapting a finished RecordingSession.
/// </summary>
public sealed partial class RecordingHistoryItemViewModel : ObservableObject, IHistoryRow
{
    public Guid SessionId { get; private init; }

    /// <summary>
    /// Raw RecordingType of the session.
    /// </summary>
    public RecordingType Type { get; private init; }

    public DateTime TimestampUtc { get; private init; }
    /// <summary>
    /// Every RecordingType other than Meeting counts as a file import.
    /// </summary>
    public HistoryItemKind Kind => Type == RecordingType.Meeting
        ? HistoryItemKind.LiveMeeting
        : HistoryItemKind.FileImport;

    /// <summary>
    /// Plain-text kind label.
    /// </summary>
    public string Badge => Type == RecordingType.Meeting ? "Live meeting" : "File import";

    [ObservableProperty]
    private string _title = string.Empty;

    public string Subtitle { get; private init; } = string.Empty;
    public RecordingStatus Status { get; private init; }

    public static RecordingHistoryItemViewModel From(RecordingSession s)
    {
        var span = TimeSpan.FromSeconds(s.DurationSec);
        // An hour or more adds an hours field: 3725 seconds gives "1:02:05", while 125 seconds
        // gives "2:05".
        var duration = span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss")
            : span.ToString(@"m\:ss");
        // Only exactly 1 takes the singular, so 0 reads "0 speakers".
        var speakers = s.SpeakerCount == 1 ? "1 speaker" : $"{s.SpeakerCount} speakers";

        // Completed sessions show no status; any other status is appended to the subtitle.
        var statusSuffix = s.Status == RecordingStatus.Completed ? "" : $" · {s.Status}";
        var subtitle = $"{duration} · {speakers}{statusSuffix}";

        // A blank or whitespace-only session title is shown as "(untitled)".
        return new RecordingHistoryItemViewModel
        {
            SessionId = s.Id,
            Type = s.Type,
            TimestampUtc = s.CreatedUtc,
            Title = string.IsNullOrWhiteSpace(s.Title) ? "(untitled)" : s.Title,
            Subtitle = subtitle,
            Status = s.Status,
        };
    }
}
