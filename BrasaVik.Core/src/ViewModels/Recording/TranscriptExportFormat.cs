/*
 * Transcript export output formats, spanning plain text, Markdown, subtitle files and JSON.
 */
using System.Text.Json;

namespace BrasaVik.Core.ViewModels.Recording;

public enum TranscriptExportFormat
{
    PlainText,
    Markdown,
    Srt,
    Vtt,
    Json,
}
