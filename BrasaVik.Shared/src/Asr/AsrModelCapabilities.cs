/*
 * Decides from a model identifier which request options a transcription model accepts and how many
 * seconds of audio it takes by default. Most checks are substring tests or case-insensitive set
 * lookups on the id. A null id supports none of the options except verbose JSON.
 */
namespace BrasaVik.Shared.Asr;

/// <summary>
/// ASR model capability checks.
/// </summary>
public static class AsrModelCapabilities
{
    public const int DefaultMaxAudioSeconds = 30;

    /// <summary>
    /// GPT speech models do not support verbose_json.
    /// </summary>
    public static bool SupportsVerboseJson(string? modelId) => !IsGptSpeechModel(modelId);

    /// <summary>
    /// A substring test, so any id containing "transcribe-diarize" in any letter case qualifies.
    /// </summary>
    public static bool SupportsDiarizedJson(string? modelId) =>
        modelId is not null && modelId.Contains("transcribe-diarize", StringComparison.OrdinalIgnoreCase);

    public static bool SupportsKeywords(string? modelId) =>
        modelId is not null && ContextParameterModels.Contains(modelId);

    public static bool SupportsLanguageList(string? modelId) =>
        modelId is not null && ContextParameterModels.Contains(modelId);

    public static bool SupportsTranscribeStyle(string? modelId) =>
        modelId is not null && TranscribeStyleModels.Contains(modelId);

    /// <summary>
    /// Checks run in order and the first match wins. Any id containing "deepgram" or "nova" gets
    /// 3600 even if it also looks like a GPT speech model. An empty id, or one matching nothing,
    /// falls back to 30.
    /// </summary>
    public static int GetDefaultMaxAudioSeconds(string? modelId)
    {
        if (string.IsNullOrEmpty(modelId))
        {
            return DefaultMaxAudioSeconds;
        }

        if (modelId.Contains("deepgram", StringComparison.OrdinalIgnoreCase) ||
            modelId.Contains("nova", StringComparison.OrdinalIgnoreCase))
        {
            return 3600;
        }

        if (string.Equals(modelId, "mai-transcribe-2", StringComparison.OrdinalIgnoreCase))
        {
            return 480;
        }

        if (modelId.StartsWith("grok-voice-transcribe", StringComparison.OrdinalIgnoreCase))
        {
            return 480;
        }

        if (IsGptSpeechModel(modelId))
        {
            return 480;
        }

        return DefaultMaxAudioSeconds;
    }

    /// <summary>
    /// Matches "gpt-4o" or "gpt-4.1" anywhere in the id, or any id holding both "gpt-" and
    /// "transcribe". So "gpt-transcribe" counts here, which means it gets no verbose_json and 480
    /// seconds while still accepting context parameters.
    /// </summary>
    private static bool IsGptSpeechModel(string? modelId) =>
        modelId is not null &&
        (modelId.Contains("gpt-4o", StringComparison.OrdinalIgnoreCase) ||
        modelId.Contains("gpt-4.1", StringComparison.OrdinalIgnoreCase) ||
        (modelId.Contains("gpt-", StringComparison.OrdinalIgnoreCase) &&
        modelId.Contains("transcribe", StringComparison.OrdinalIgnoreCase)));

    // Models that accept keywords / language_list context parameters.
    private static readonly HashSet<string> ContextParameterModels = new(StringComparer.OrdinalIgnoreCase)
    {
        "gpt-transcribe",
        "gpt-live-transcribe",
    };

    private static readonly HashSet<string> TranscribeStyleModels = new(StringComparer.OrdinalIgnoreCase)
    {
        "mai-transcribe-2",
    };
}
