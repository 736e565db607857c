using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Keeps a request inside the model's context window, estimating tokens as characters / 4.
/// </summary>
public static class PromptTokenBudget
{
    public const int DefaultContextTokens = 8192;
    public const int MinContextTokens = 2048;
    public const int MinOutputTokens = 256;
    public const int MaxOutputTokens = 8192;

    public static int EstimateTokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

    /// <summary>An unknown or non-positive limit becomes 8192; a tiny one is raised to 2048.</summary>
    public static int NormalizeContextLimit(ResolvedModelConfig config)
        => config.MaxContextTokens is > 0 and var limit ? Math.Max(limit, MinContextTokens) : DefaultContextTokens;

    /// <summary>A rewrite answers about as long as its input, so a quarter of the window, within 256..8192.</summary>
    public static int CalculateOutputReserveTokens(int contextLimit) => Math.Clamp(contextLimit / 4, MinOutputTokens, MaxOutputTokens);

    /// <summary>
    /// Returns the text unchanged when system prompt, user message and output reserve fit; otherwise
    /// keeps the start of the text, cut at a word boundary, that fits. Without a model there is no
    /// limit to apply.
    /// </summary>
    public static string FitDynamicText(string text, ResolvedModelConfig? config, string systemPrompt,
        Func<string, string> buildUserMessage, ILogger logger, string label)
    {
        if (config is null || string.IsNullOrEmpty(text)) return text;
        var limit = NormalizeContextLimit(config);
        var available = limit - CalculateOutputReserveTokens(limit) - EstimateTokens(systemPrompt);
        if (EstimateTokens(buildUserMessage(text)) <= available) return text;

        var maxChars = Math.Max(0, (available - EstimateTokens(buildUserMessage(string.Empty))) * 4);
        var cut = text[..Math.Min(maxChars, text.Length)];
        var space = cut.LastIndexOf(' ');
        if (space > cut.Length / 2) cut = cut[..space];
        logger.LogWarning("Trimmed {Label} from {Original} to {Trimmed} chars to fit a {Limit}-token context",
            label, text.Length, cut.Length, limit);
        return cut;
    }
}
