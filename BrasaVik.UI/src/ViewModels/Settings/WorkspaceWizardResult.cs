using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// One selectable item in a wizard option list.
/// </summary>
public partial class WizardOptionItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Generated as the observable IsSelected property, so toggling a row raises change
    /// notification for its bound UI.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Identifies the option independently of the shown label; set once at creation.
    /// </summary>
    public required string Key { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; init; }
}

/// <summary>
/// Immutable outcome of the workspace wizard. <paramref name="Tags"/> is the
/// wizard's tag set.
/// </summary>
public record WorkspaceWizardResult(
    WorkspacePurposePreset? Purpose,
    WorkspaceDomainPreset? Domain,
    bool IsPinned,
    IReadOnlyList<string> Tags,
    bool IsCustom);
