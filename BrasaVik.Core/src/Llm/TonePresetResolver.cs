using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Finds the tone preset whose app pattern occurs in the active app's name and returns its custom
/// prompt, or the embedded tone-* prompt for its style ("formal" is the tone-professional prompt).
/// </summary>
public sealed class TonePresetResolver
{
    public string? ResolveToneInstruction(string activeAppName, List<TonePreset> presets)
    {
        if (string.IsNullOrWhiteSpace(activeAppName) || presets is null) return null;
        var preset = presets.FirstOrDefault(p => p.AppPatterns.Any(pattern =>
            !string.IsNullOrWhiteSpace(pattern) && activeAppName.Contains(pattern.Trim(), StringComparison.OrdinalIgnoreCase)));
        if (preset is null) return null;
        if (!string.IsNullOrWhiteSpace(preset.CustomPrompt)) return preset.CustomPrompt.Trim();
        return ToneInstruction(preset.ToneStyle);
    }

    public static string? ToneInstruction(string toneStyle)
    {
        var style = toneStyle.Trim().ToLowerInvariant();
        return RefinementPrompts.PresetPrompt("tone." + (style == "formal" ? "professional" : style));
    }
}
