/*
 * Holds the built-in tone and output-style presets the library UI can offer, each a stable Key, a
 * category and three localization keys for its title, content and tooltip text. All is built once
 * when the class is first used and shared by every caller. GetByCategory filters it on each call,
 * and CategoriesWithPresets lists the categories it covers.
 */
using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Bundled preset library outlining built-in phrasing options for the Library UI.
/// </summary>
public static class WorkspacePresetLibrary
{
    /// <summary>
    /// Eighteen entries in declaration order: six ToneAdjustment presets followed by twelve
    /// OutputStyle presets. GetByCategory keeps this order, so it is the order each category's
    /// presets come out in. The array is exposed as IReadOnlyList, so callers get the same
    /// instances on every read and cannot Add or Remove through this property. Nothing checks that
    /// Key values are unique; the eighteen shown are all distinct.
    /// </summary>
    public static IReadOnlyList<WorkspacePresetDefinition> All { get; } = new[]
    {
        // Tone Presets
        new WorkspacePresetDefinition
        {
            // Each text key is "preset." plus the Key plus ".title", ".content" or ".tooltip", so
            // "tone.professional" maps to "preset.tone.professional.title" and so on. A new entry
            // should keep that pattern so its keys line up. The Key prefix does not set the
            // category: "output.plainMessage", "output.emailBody" and "output.bulletList" are
            // OutputStyle through their Category field, like the "style." entries.
            // "output.bulletList" is also a separate key from "style.bulletPoints".
            Key = "tone.professional",
            Category = WorkspaceEntryCategory.ToneAdjustment,
            TitleKey = "preset.tone.professional.title",
            ContentKey = "preset.tone.professional.content",
            TooltipKey = "preset.tone.professional.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "tone.casual",
            Category = WorkspaceEntryCategory.ToneAdjustment,
            TitleKey = "preset.tone.casual.title",
            ContentKey = "preset.tone.casual.content",
            TooltipKey = "preset.tone.casual.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "tone.neutral",
            Category = WorkspaceEntryCategory.ToneAdjustment,
            TitleKey = "preset.tone.neutral.title",
            ContentKey = "preset.tone.neutral.content",
            TooltipKey = "preset.tone.neutral.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "tone.empathetic",
            Category = WorkspaceEntryCategory.ToneAdjustment,
            TitleKey = "preset.tone.empathetic.title",
            ContentKey = "preset.tone.empathetic.content",
            TooltipKey = "preset.tone.empathetic.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "tone.direct",
            Category = WorkspaceEntryCategory.ToneAdjustment,
            TitleKey = "preset.tone.direct.title",
            ContentKey = "preset.tone.direct.content",
            TooltipKey = "preset.tone.direct.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "tone.academic",
            Category = WorkspaceEntryCategory.ToneAdjustment,
            TitleKey = "preset.tone.academic.title",
            ContentKey = "preset.tone.academic.content",
            TooltipKey = "preset.tone.academic.tooltip"
        },

        // Style Presets
        new WorkspacePresetDefinition
        {
            Key = "style.conciseParagraphs",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.conciseParagraphs.title",
            ContentKey = "preset.style.conciseParagraphs.content",
            TooltipKey = "preset.style.conciseParagraphs.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.bulletPoints",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.bulletPoints.title",
            ContentKey = "preset.style.bulletPoints.content",
            TooltipKey = "preset.style.bulletPoints.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.stepByStep",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.stepByStep.title",
            ContentKey = "preset.style.stepByStep.content",
            TooltipKey = "preset.style.stepByStep.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.executiveSummary",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.executiveSummary.title",
            ContentKey = "preset.style.executiveSummary.content",
            TooltipKey = "preset.style.executiveSummary.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.codeFormatted",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.codeFormatted.title",
            ContentKey = "preset.style.codeFormatted.content",
            TooltipKey = "preset.style.codeFormatted.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.detailedPrompting",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.detailedPrompting.title",
            ContentKey = "preset.style.detailedPrompting.content",
            TooltipKey = "preset.style.detailedPrompting.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "output.plainMessage",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.output.plainMessage.title",
            ContentKey = "preset.output.plainMessage.content",
            TooltipKey = "preset.output.plainMessage.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "output.emailBody",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.output.emailBody.title",
            ContentKey = "preset.output.emailBody.content",
            TooltipKey = "preset.output.emailBody.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "output.bulletList",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.output.bulletList.title",
            ContentKey = "preset.output.bulletList.content",
            TooltipKey = "preset.output.bulletList.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.conversational",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.conversational.title",
            ContentKey = "preset.style.conversational.content",
            TooltipKey = "preset.style.conversational.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.polished",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.polished.title",
            ContentKey = "preset.style.polished.content",
            TooltipKey = "preset.style.polished.tooltip"
        },
        new WorkspacePresetDefinition
        {
            Key = "style.concise",
            Category = WorkspaceEntryCategory.OutputStyle,
            TitleKey = "preset.style.concise.title",
            ContentKey = "preset.style.concise.content",
            TooltipKey = "preset.style.concise.tooltip"
        }
    };

    /// <summary>
    /// Builds a fresh list on each call by filtering All with Where and ToList, keeping declaration
    /// order. With the entries above, ToneAdjustment gives 6 presets, OutputStyle gives 12, and any
    /// other category gives an empty list rather than null. Because the list is new each time, a
    /// caller can keep it without sharing it with other callers.
    /// </summary>
    public static IReadOnlyList<WorkspacePresetDefinition> GetByCategory(WorkspaceEntryCategory category) =>
        All.Where(p => p.Category == category).ToList();

    /// <summary>
    /// A fixed list of the two categories that currently have presets, with ToneAdjustment first,
    /// matching the order they appear in All. It is written out separately rather than derived from
    /// All, so a preset added under another category would not be listed here unless that category
    /// is added as well.
    /// </summary>
    public static IReadOnlyList<WorkspaceEntryCategory> CategoriesWithPresets { get; } = new[]
    {
        WorkspaceEntryCategory.ToneAdjustment,
        WorkspaceEntryCategory.OutputStyle
    };
}
