/*
 * Pairs a workspace category with a picker label. Equality and hashing compare only Category, so a
 * selection matches regardless of DisplayName, and ToString supplies the shown text.
 */
using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Display model for a category selector.
/// </summary>
public class CategoryPickerItem
{
    public WorkspaceEntryCategory Category { get; init; }
    public required string DisplayName { get; init; }

    public override string ToString() => DisplayName;

    public override bool Equals(object? obj) =>
        obj is CategoryPickerItem other && Category == other.Category;

    public override int GetHashCode() =>
        Category.GetHashCode();
}
