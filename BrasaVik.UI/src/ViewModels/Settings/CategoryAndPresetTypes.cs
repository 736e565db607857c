using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Represents one category with its preset list.
/// </summary>
public class CategoryPresetItem
{
    public required WorkspaceEntryCategory Category { get; init; }
    public required string DisplayName { get; init; }
    public required string Tooltip { get; init; }
    public required IReadOnlyList<PresetMenuItem> Presets { get; init; }
}

/// <summary>
/// Represents one preset of a category.
/// </summary>
public class PresetMenuItem
{
    public required WorkspacePresetDefinition Definition { get; init; }
    public required string DisplayName { get; init; }
    public required string Tooltip { get; init; }
}
