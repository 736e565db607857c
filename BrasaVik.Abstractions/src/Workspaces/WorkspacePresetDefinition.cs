/*
 * Required, init-only preset data: a key and a category, plus keys for its title, content and
 * tooltip.
 */
namespace BrasaVik.Abstractions.Workspaces;

public class WorkspacePresetDefinition
{
    public required string Key { get; init; }
    public required WorkspaceEntryCategory Category { get; init; }
    public required string TitleKey { get; init; }
    public required string ContentKey { get; init; }
    public required string TooltipKey { get; init; }
}
