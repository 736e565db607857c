using System;

namespace BrasaVik.UI.ViewModels;

/// <summary>
/// Represents an item in the workspace picker dropdown.
/// </summary>
public class WorkspacePickerItem
{
    public Guid? Id { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public bool IsAuto { get; init; }

    /// <summary>
    /// Each access builds a new instance, so compare by IsAuto or DisplayName, not by reference.
    /// </summary>
    public static WorkspacePickerItem Auto => new() { DisplayName = "Auto (Smart)", IsAuto = true };
    /// <summary>
    /// Also flagged IsAuto with no Id, so IsAuto alone cannot tell it from Auto.
    /// </summary>
    public static WorkspacePickerItem SelectWorkspace => new() { DisplayName = "Select Workspace", IsAuto = true };
}
