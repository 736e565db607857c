/*
 * Flags recognized text as noise or hallucination at two levels of strictness. The looser check
 * drops bracketed non-speech tags, moderate no-speech probability, blocklisted stock phrases, and
 * short low-confidence segments. The stricter check drops bracketed tags and very high no-speech
 * probability. It drops a blocklisted phrase only when the segment is also short and has some
 * no-speech probability. Both checks share the bracket test and the phrase set.
 */
namespace BrasaVik.Core.Asr;

public static class AsrOutputFilter
{
    const float PreviewNoSpeechMax      = 0.6f;
    const float PersistedNoSpeechMax    = 0.85f;
    const float PreviewMinConfidence    = 0.5f;
    const double ShortSegmentMs         = 1200;
    const float ShortBlocklistNoSpeechMin = 0.25f;

    /// <summary>
    /// Only a whole-string tag counts. "[BLANK_AUDIO]" becomes "blank audio" after underscores turn
    /// to spaces and the text is lowercased, so it matches. "[laughs]" or text around a tag does
    /// not match. Null or blank text returns false.
    /// </summary>
    public static bool IsBlankAudioOutput(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        bool isBracketed = (t.StartsWith('[') && t.EndsWith(']')) ||
                           (t.StartsWith('(') && t.EndsWith(')'));
            if (!isBracketed) return false;
        var inner = t[1..^1].Replace("_", " ").Trim().ToLowerInvariant();
        return inner is "blank audio" or "blank_audio" or "silence" or "inaudible"
                     or "noise" or "music" or "audio" or "applause";
    }

    public static bool IsLikelyHallucination(string? text, double durationMs, float probability, float noSpeechProbability)
    {
            if (IsBlankAudioOutput(text)) return true;

        // Example: a no-speech probability of 0.7 flags the segment even when the text looks like
        // normal speech.
        if (noSpeechProbability > PreviewNoSpeechMax) return true;

        // Phrase blocklist
        if (IsBlocklistedPhrase(text)) return true;

        // Very short + low-confidence token
        if (durationMs < ShortSegmentMs && probability < PreviewMinConfidence) return true;

        return false;
    }

    public static bool IsAlmostCertainlyHallucination(
        string? text, double durationMs, float probability, float noSpeechProbability)
    {
            if (IsBlankAudioOutput(text)) return true;
        if (noSpeechProbability > PersistedNoSpeechMax) return true;
        // All three conditions must hold. "Thanks" lasting 800 ms with no-speech 0.3 is flagged,
        // but the same segment at 0.2 is kept.
        if (durationMs < ShortSegmentMs
            && noSpeechProbability > ShortBlocklistNoSpeechMin
            && IsBlocklistedPhrase(text)) return true;
        return false;
    }

    /// <summary>
    /// The whole trimmed text is matched, ignoring case through the set's comparer. "Thank you. "
    /// matches, but "thank you so much" does not.
    /// </summary>
    static bool IsBlocklistedPhrase(string? text)
        => !string.IsNullOrWhiteSpace(text) && HallucinationPhrases.Contains(text.Trim());

    /// <summary>
    /// Entries are exact whole-segment matches, so variants with and without trailing punctuation
    /// are listed separately.
    /// </summary>
    public static readonly IReadOnlySet<string> HallucinationPhrases =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "thank you", "thank you.", "thanks.", "thanks", "thanks for watching",
            "thanks for watching.", "thank you for watching", "thank you for watching.",
            "thanks for listening", "thanks for listening.", "subscribe", "subscribe.",
            "like and subscribe", "bye", "bye.", "bye bye", "goodbye", "goodbye.",
            "see you next time", "see you next time.", "please subscribe", "please subscribe.",
            "you", "you.", "so, let's go.", "so, let's go", "so let's go.", "so let's go",
            "let's go.", "let's go", "let's get started.", "let's get started", "let's begin.",
            "let's begin", "。", "...", "…", "ご視聴ありがとうございました",
            "ご視聴ありがとうございました。", "시청해주셔서 감사합니다",
            "谢谢观看", "谢谢大家", "请订阅", "gracias por ver el video"
        };
}
