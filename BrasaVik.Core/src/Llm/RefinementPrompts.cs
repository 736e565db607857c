using System.Text;
using BrasaVik.Abstractions.Llm;

namespace BrasaVik.Core.Llm;

/// <summary>
/// The embedded prompts and the user messages they expect: [CONTEXT], [DICTIONARY],
/// [RAW TRANSCRIPTION] and, for command mode, [TEXT] blocks.
/// </summary>
public static class RefinementPrompts
{
    public static string SystemPrompt => DefaultPrompts.SystemPrompt;
    /// <summary>
    /// These load once, on first use of the class. SystemPrompt instead reads DefaultPrompts on
    /// every access.
    /// </summary>
    public static readonly string LocalSystemPrompt = PromptLoader.Load("refinement-local-system");
    public static readonly string CommandModePrompt = PromptLoader.Load("command-mode-system");
    public static readonly string CodeAwarePrompt = PromptLoader.Load("code-aware");
    public static readonly string LocalCodeAwarePrompt = PromptLoader.Load("local-code-aware");

    /// <summary>
    /// The embedded prompt for a workspace preset key ("tone.casual", "output.plainMessage",
    /// "style.concise" → tone-casual, output-plain-message, style-concise); null for presets
    /// without one.
    /// </summary>
    public static string? PresetPrompt(string presetKey)
    {
        // Dots become dashes and each uppercase letter becomes a dash plus its lowercase form:
        // "output.plainMessage" → "output-plain-message". A leading capital would yield a leading
        // dash.
        var name = string.Concat(presetKey.Select(c => c == '.' ? "-" : char.IsUpper(c) ? "-" + char.ToLowerInvariant(c) : c.ToString()));
        // Only names in RequiredPrompts are loaded, so an unknown key gives null without
        // attempting a load.
        return PromptLoader.RequiredPrompts.Contains(name) ? PromptLoader.Load(name) : null;
    }

    public static string BuildUserMessage(string transcription, RefinementContext context)
    {
        var sb = new StringBuilder();
        var ctx = new StringBuilder();
        AppendLine(ctx, "Application: ", context.ActiveAppName);
        AppendLine(ctx, "Window: ", context.WindowTitle);
        AppendLine(ctx, "Language: ", context.ActiveLanguage);
        // Knowledge, workspace and personal context go in unlabelled. All three are trimmed and
        // skipped when blank.
        AppendLine(ctx, "", context.ProjectKnowledge);
        AppendLine(ctx, "", context.WorkspaceData);
        AppendLine(ctx, "", context.PersonalContext);
        // The [CONTEXT] block appears only if at least one value was non-blank.
        if (ctx.Length > 0) sb.Append("[CONTEXT]\n").Append(ctx).Append("[/CONTEXT]\n\n");
        AppendDictionary(sb, context);
        // Block order is fixed: context, dictionary, then the transcription last.
        return sb.Append("[RAW TRANSCRIPTION]\n").Append(transcription).Append("\n[/RAW TRANSCRIPTION]").ToString();
    }

    /// <summary>
    /// Small local models get only the dictionary and the text: context blocks distract them.
    /// </summary>
    public static string BuildLocalUserMessage(string transcription, RefinementContext context)
    {
        var sb = new StringBuilder();
        AppendDictionary(sb, context);
        return sb.Append("[RAW TRANSCRIPTION]\n").Append(transcription).Append("\n[/RAW TRANSCRIPTION]").ToString();
    }

    public static string BuildCommandModeUserMessage(string transcription, string selectedText, string? workspaceContent = null)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(workspaceContent)) sb.Append("[CONTEXT]\n").Append(workspaceContent.Trim()).Append("\n[/CONTEXT]\n\n");
        // The selected text is sent untrimmed, unlike the workspace content.
        sb.Append("[TEXT]\n").Append(selectedText).Append("\n[/TEXT]\n\n");
        return sb.Append("Instruction: ").Append(transcription).ToString();
    }

    private static void AppendDictionary(StringBuilder sb, RefinementContext context)
    {
        // Hints come before known terms. Blank terms are dropped, and duplicates are removed with
        // ordinal, case-sensitive comparison, keeping first occurrence order.
        var terms = (context.DictionaryHints ?? []).Concat(context.KnownTerms ?? []).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
        if (terms.Count > 0) sb.Append("[DICTIONARY]\n").AppendJoin('\n', terms).Append("\n[/DICTIONARY]\n\n");
    }

    private static void AppendLine(StringBuilder sb, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) sb.Append(label).Append(value.Trim()).Append('\n');
    }
}
