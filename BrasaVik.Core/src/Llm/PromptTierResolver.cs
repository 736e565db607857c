using System.Text.RegularExpressions;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Picks the system prompt for a model's size: models of up to about 4B parameters ("3b", "1.5b",
/// "nano", "tiny") follow the short local prompt better than the full one.
/// </summary>
public static class PromptTierResolver
{
    private static readonly Regex SmallModel = new(@"(^|[^0-9.])[0-4](\.\d+)?b\b|nano|tiny", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string SelectSystemPrompt(string? modelApiId)
        => !string.IsNullOrEmpty(modelApiId) && SmallModel.IsMatch(modelApiId)
            ? RefinementPrompts.LocalSystemPrompt
            : RefinementPrompts.SystemPrompt;
}
