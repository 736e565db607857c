/*
 * Four workspace entry categories, numbered 0 to 3; the default is ToneAdjustment.
 */
namespace BrasaVik.Abstractions.Workspaces;

public enum WorkspaceEntryCategory
{
    ToneAdjustment,
    OutputStyle,
    DomainContext,
    CustomInstruction
}
