using System.ComponentModel;
using Microsoft.SemanticKernel;

namespace BrasaVik.Core.Llm.Plugins;

/// <summary>
/// Kernel functions over the embedded tone, style and output-format prompts.
/// </summary>
public sealed class ToneAdjustmentPlugin
{
    [KernelFunction, Description("Returns the instruction for a tone: professional (or formal), casual, technical or neutral.")]
    public string GetToneInstruction(string tone) => TonePresetResolver.ToneInstruction(tone) ?? string.Empty;

    [KernelFunction, Description("Returns the instruction for a workspace preset key such as style.concise or output.bulletList.")]
    public string GetPresetInstruction(string presetKey) => RefinementPrompts.PresetPrompt(presetKey) ?? string.Empty;
}
