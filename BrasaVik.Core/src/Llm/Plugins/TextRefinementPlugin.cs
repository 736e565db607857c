using System.ComponentModel;
using Microsoft.SemanticKernel;

namespace BrasaVik.Core.Llm.Plugins;

/// <summary>
/// Kernel functions over the embedded refinement prompts.
/// </summary>
public sealed class TextRefinementPlugin
{
    [KernelFunction, Description("Returns the instructions for cleaning up a dictated transcription.")]
    public string GetRefinementInstructions([Description("Model id, to pick the prompt for its size")] string? modelId = null)
        => PromptTierResolver.SelectSystemPrompt(modelId);

    [KernelFunction, Description("Wraps a raw transcription in the message format the refinement instructions expect.")]
    public string BuildRefinementMessage(string transcription, string activeAppName = "")
        => RefinementPrompts.BuildUserMessage(transcription, new(activeAppName, string.Empty));

    [KernelFunction, Description("Removes leaked message markers such as [RAW TRANSCRIPTION] from model output.")]
    public string StripMarkers(string text) => SemanticKernelRefinementService.StripLeakedTags(text) ?? string.Empty;
}
