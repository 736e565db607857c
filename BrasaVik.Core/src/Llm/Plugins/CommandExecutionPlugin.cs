using System.ComponentModel;
using Microsoft.SemanticKernel;

namespace BrasaVik.Core.Llm.Plugins;

/// <summary>
/// Kernel functions over the embedded command-mode prompt.
/// </summary>
public sealed class CommandExecutionPlugin
{
    /// <summary>
    /// The prompt text lives in RefinementPrompts, so wording changes belong there, not here.
    /// </summary>
    [KernelFunction, Description("Returns the instructions for applying a spoken command to selected text.")]
    public string GetCommandInstructions() => RefinementPrompts.CommandModePrompt;

    /// <summary>
    /// A null or blank context leaves out the [CONTEXT] block.
    /// </summary>
    [KernelFunction, Description("Builds the message carrying the selected text and the spoken instruction.")]
    public string BuildCommandMessage(string instruction, string selectedText, string? context = null)
        => RefinementPrompts.BuildCommandModeUserMessage(instruction, selectedText, context);
}
