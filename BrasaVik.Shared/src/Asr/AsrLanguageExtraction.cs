/*
 * Reads a parsed transcription response and pulls out the language it reports and the audio
 * duration in seconds. Both readers accept any JSON value and return a fallback for non-objects.
 * Each checks a top-level field first and then a secondary shape: a non-empty "language" string,
 * then the first usable "code" in a "languages" array; a numeric "duration", then "usage.seconds".
 */
using System.Text.Json;

namespace BrasaVik.Shared.Asr;

/// <summary>
/// Extracts provider-reported language and duration from transcription
/// responses.
/// </summary>
public static class AsrLanguageExtraction
{
    /// <summary>
    /// Sentinel returned in place of a language, so the language reader always gives callers a
    /// non-null string.
    /// </summary>
    public const string NotReturned = "not_returned";

    public static string FromResponse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return NotReturned;
        }

        if (root.TryGetProperty("language", out var language) &&
            language.ValueKind == JsonValueKind.String &&
            language.GetString() is { Length: > 0 } singular)
        {
            return singular;
        }

        if (root.TryGetProperty("languages", out var languages) &&
            languages.ValueKind == JsonValueKind.Array)
        {
            // The first object entry with a non-empty string "code" wins. Entries that are not
            // objects, or that lack a code, are skipped, so [{}, {"code":"de"}] yields "de".
            foreach (var entry in languages.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object &&
                    entry.TryGetProperty("code", out var code) &&
                    code.ValueKind == JsonValueKind.String &&
                    code.GetString() is { Length: > 0 } plural)
                {
                    return plural;
                }
            }
        }

        return NotReturned;
    }

    public static double? DurationSecondsFromResponse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (root.TryGetProperty("duration", out var duration) &&
            duration.ValueKind == JsonValueKind.Number &&
            duration.TryGetDouble(out var value))
        {
            return value;
        }

        if (root.TryGetProperty("usage", out var usage) &&
            usage.ValueKind == JsonValueKind.Object &&
            usage.TryGetProperty("seconds", out var usageSeconds) &&
            usageSeconds.ValueKind == JsonValueKind.Number &&
            usageSeconds.TryGetDouble(out var usageValue))
        {
            return usageValue;
        }

        return null;
    }
}
