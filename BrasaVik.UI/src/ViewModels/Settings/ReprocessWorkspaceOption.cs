/*
 * Plain data for one option: a nullable workspace id, display text, and three flags, all set only
 * at initialization.
 */
namespace BrasaVik.UI.ViewModels.Settings;

public sealed class ReprocessWorkspaceOption
{
    public Guid? WorkspaceId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public bool IsOriginal { get; init; }
    public bool IsNone { get; init; }
    public bool IsMissing { get; init; }
}
