/*
 * Lists the built-in purpose presets offered by the wizard and looks one up by key. Each preset is
 * a stable key with a display-name key and optional tone and style content keys. All entries live
 * in a single shared array, kept in the order shown.
 */
using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// The compiled list of bundled purpose preset templates for the wizard flow.
/// </summary>
public static class WorkspacePurposePresetLibrary
{
    /// <summary>
    /// Eleven entries. The first, "purpose.voiceToText", and the last, "purpose.custom", carry null
    /// tone and style keys. "purpose.voiceToText" is the only entry that sets DisableAiRefinement;
    /// the others leave it at its default.
    /// </summary>
    public static IReadOnlyList<WorkspacePurposePreset> All { get; } = new[]
    {
        new WorkspacePurposePreset
        {
            // Apart from the two null entries, the tone and style keys are the display-name key
            // plus ".tone" or ".style", for example "wizard.purpose.email.tone" for the email
            // preset. A new entry should keep that pattern so its keys line up.
            Key = "purpose.voiceToText",
            DisplayNameKey = "wizard.purpose.voiceToText",
            ToneContentKey = null,
            StyleContentKey = null,
            DisableAiRefinement = true
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.email",
            DisplayNameKey = "wizard.purpose.email",
            ToneContentKey = "wizard.purpose.email.tone",
            StyleContentKey = "wizard.purpose.email.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.chat",
            DisplayNameKey = "wizard.purpose.chat",
            ToneContentKey = "wizard.purpose.chat.tone",
            StyleContentKey = "wizard.purpose.chat.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.aiPrompting",
            DisplayNameKey = "wizard.purpose.aiPrompting",
            ToneContentKey = "wizard.purpose.aiPrompting.tone",
            StyleContentKey = "wizard.purpose.aiPrompting.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.socialMedia",
            DisplayNameKey = "wizard.purpose.socialMedia",
            ToneContentKey = "wizard.purpose.socialMedia.tone",
            StyleContentKey = "wizard.purpose.socialMedia.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.meetingNotes",
            DisplayNameKey = "wizard.purpose.meetingNotes",
            ToneContentKey = "wizard.purpose.meetingNotes.tone",
            StyleContentKey = "wizard.purpose.meetingNotes.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.documentation",
            DisplayNameKey = "wizard.purpose.documentation",
            ToneContentKey = "wizard.purpose.documentation.tone",
            StyleContentKey = "wizard.purpose.documentation.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.creativeWriting",
            DisplayNameKey = "wizard.purpose.creativeWriting",
            ToneContentKey = "wizard.purpose.creativeWriting.tone",
            StyleContentKey = "wizard.purpose.creativeWriting.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.customerFacing",
            DisplayNameKey = "wizard.purpose.customerFacing",
            ToneContentKey = "wizard.purpose.customerFacing.tone",
            StyleContentKey = "wizard.purpose.customerFacing.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.codeComments",
            DisplayNameKey = "wizard.purpose.codeComments",
            ToneContentKey = "wizard.purpose.codeComments.tone",
            StyleContentKey = "wizard.purpose.codeComments.style"
        },
        new WorkspacePurposePreset
        {
            Key = "purpose.custom",
            DisplayNameKey = "wizard.purpose.custom",
            ToneContentKey = null,
            StyleContentKey = null
        }
    };

    /// <summary>
    /// Scans All in order and compares keys with ordinal, case-sensitive equality, returning the
    /// first match. An unknown key, a differently cased one such as "Purpose.Email", or a null key
    /// yields null, so callers must handle a missing preset.
    /// </summary>
    public static WorkspacePurposePreset? GetByKey(string key) => All.FirstOrDefault(p => p.Key == key);
}
