/*
 * Renders a recording session's transcript segments as plain text, Markdown, SRT, WebVTT or
 * indented JSON. Each format is built in one pass over the segments in their given order. The text
 * formats share time helpers: a short clock for Markdown and zero-padded hour timestamps for the
 * subtitle formats.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BrasaVik.Core.Recording;

public static class TranscriptExporter
{
    public static string ToPlainText(Abstractions.Recording.RecordingSessionDetail d)
    {
        StringBuilder sb = new StringBuilder();
        foreach (Abstractions.Recording.TranscriptSegment item in d.Segments)
        {
            sb.AppendLine($"{item.SpeakerLabel}: {item.Text}");
        }

        // Trimming removes the newline after the last line, and an empty session yields an empty
        // string.
        return sb.ToString().TrimEnd();
    }

    public static string ToMarkdown(Abstractions.Recording.RecordingSessionDetail d)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"# {d.Session.Title}").AppendLine();
        foreach (Abstractions.Recording.TranscriptSegment item in d.Segments)
        {
            sb.AppendLine($"**{item.SpeakerLabel}** [{Clock(item.StartMs)}]: {item.Text}").AppendLine();
        }

        return sb.ToString().TrimEnd();
    }

    public static string ToSrt(Abstractions.Recording.RecordingSessionDetail d)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < d.Segments.Count; i++)
        {
            Abstractions.Recording.TranscriptSegment transcriptSegment = d.Segments[i];
            // Cues are numbered from 1 and lines end in CRLF, with a blank line between cues.
            // Trimming and then adding one CRLF leaves exactly one line break at the end.
            sb.Append(i + 1).Append("\r\n");
            sb.Append(Srt(transcriptSegment.StartMs)).Append(" --> ").Append(Srt(transcriptSegment.EndMs))
                .Append("\r\n");
            sb.Append(transcriptSegment.SpeakerLabel).Append(": ").Append(transcriptSegment.Text).Append("\r\n\r\n");
        }

        return sb.ToString().TrimEnd() + "\r\n";
    }

    public static string ToVtt(Abstractions.Recording.RecordingSessionDetail d)
    {
        StringBuilder sb = new StringBuilder();
        // The WEBVTT header and its blank line are written even when there are no segments.
        sb.Append("WEBVTT\r\n\r\n");
        foreach (Abstractions.Recording.TranscriptSegment segment in d.Segments)
        {
            sb.Append(Vtt(segment.StartMs)).Append(" --> ").Append(Vtt(segment.EndMs)).Append("\r\n");
            sb.Append(segment.SpeakerLabel).Append(": ").Append(segment.Text).Append("\r\n\r\n");
        }

        return sb.ToString().TrimEnd() + "\r\n";
    }

    public static string ToJson(Abstractions.Recording.RecordingSessionDetail d)
    {
        // Enum values are written as their names, and the anonymous object's property names become
        // the JSON keys.
        return JsonSerializer.Serialize(new
        {
            d.Session.Id,
            d.Session.Title,
            Type = d.Session.Type.ToString(),
            d.Session.Language,
            d.Session.DurationSec,
            Created = d.Session.CreatedUtc,
            Speakers = d.Speakers.Select(delegate(Abstractions.Recording.Speaker sp)
            {
                return new { sp.SpeakerId, sp.Label, Origin = sp.Origin.ToString() };
            }),
            Segments = d.Segments.Select(delegate(Abstractions.Recording.TranscriptSegment s)
            {
                return new
                {
                    s.SpeakerId,
                    s.SpeakerLabel,
                    s.StartMs,
                    s.EndMs,
                    s.Text,
                    s.Confidence,
                    s.IsOverlap
                };
            })
        }, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    private static string Clock(double ms)
    {
        // Hours appear only from one hour on: 65000 ms gives 1:05 and 3723000 ms gives 1:02:03.
        TimeSpan timeSpan = TimeSpan.FromMilliseconds(ms);
        if (timeSpan.Hours > 0)
        {
            return timeSpan.ToString("h\\:mm\\:ss");
        }

        return timeSpan.ToString("m\\:ss");
    }

    private static string Srt(double ms)
    {
        TimeSpan timeSpan = TimeSpan.FromMilliseconds(ms);
        // TotalHours keeps counting past a day, and the invariant culture keeps the digits fixed.
        // For example, 3723456 ms gives 01:02:03,456.
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00},{3:000}", (int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds);
    }

    private static string Vtt(double ms)
    {
        TimeSpan timeSpan = TimeSpan.FromMilliseconds(ms);
        // Uses the same layout as SRT, but with a dot before the milliseconds as WebVTT uses.
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}.{3:000}", (int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds);
    }
}
