/*
 * Wraps one workspace entry for editing: the constructor copies an entry's fields in, the edited
 * fields are observable properties, and ToEntry builds a new entry from the current values. A
 * private snapshot holds the baseline values, and IsDirty compares the four editable fields
 * against it. Every change handler re-raises the derived display properties and IsDirty, then
 * invokes the DirtyChanged callback; category changes also invoke CategoryGroupChanged.
 * TakeSnapshot makes the current values the new baseline, and RevertToSnapshot restores them.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class WorkspaceEntryItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _content;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private WorkspaceEntryCategory _category;

    [ObservableProperty]
    private bool _isActive;

    private EntrySnapshot _snapshot;

    /// <summary>
    /// IsDirty has no backing field, so it updates in bindings only because each change handler and
    /// both snapshot methods raise it explicitly.
    /// </summary>
    public bool IsDirty => Title != _snapshot.Title
        || Content != _snapshot.Content
        || Category != _snapshot.Category
        || IsActive != _snapshot.IsActive;

    public void TakeSnapshot()
    {
        _snapshot = new EntrySnapshot(Title, Content, Category, IsActive);
        OnPropertyChanged(nameof(IsDirty));
    }

    public void RevertToSnapshot()
    {
        // Each assignment goes through the generated setter, which runs its change handler only
        // when the value differs, so DirtyChanged may fire once per restored field.
        Title = _snapshot.Title;
        Content = _snapshot.Content;
        Category = _snapshot.Category;
        IsActive = _snapshot.IsActive;
        // Raised here as well, so bindings refresh even when no field differed and no handler ran.
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnTitleChanged(string value) { OnPropertyChanged(nameof(IsDirty)); DirtyChanged?.Invoke(); }
    partial void OnContentChanged(string value) { OnPropertyChanged(nameof(ContentPreview)); OnPropertyChanged(nameof(IsDirty)); DirtyChanged?.Invoke(); }
    /// <summary>
    /// Category drives the picker selection, the label and both colours, so all of them must be
    /// re-raised together.
    /// </summary>
    partial void OnCategoryChanged(WorkspaceEntryCategory value) { OnPropertyChanged(nameof(SelectedCategoryItem)); OnPropertyChanged(nameof(CategoryLabel)); OnPropertyChanged(nameof(CategoryColor)); OnPropertyChanged(nameof(CategoryBadgeBackground)); OnPropertyChanged(nameof(IsDirty)); DirtyChanged?.Invoke(); CategoryGroupChanged?.Invoke(); }
    partial void OnIsActiveChanged(bool value) { OnPropertyChanged(nameof(IsDirty)); DirtyChanged?.Invoke(); }

    public System.Action? DirtyChanged { get; set; }
    public System.Action? CategoryGroupChanged { get; set; }

    public System.Guid Id { get; }
    public System.Guid WorkspaceId { get; }
    public WorkspaceEntryType EntryType { get; }
    public bool IsNew { get; set; }
    public string? OriginalFileName { get; }
    public long? FileSizeBytes { get; }
    public System.DateTime CreatedAtUtc { get; }

    /// <summary>
    /// Cuts at 120 characters, so 200 characters of content show the first 120 followed by "...",
    /// while exactly 120 characters show unchanged.
    /// </summary>
    public string ContentPreview => string.IsNullOrEmpty(Content)
        ? "(empty)"
        : Content.Length > 120 ? Content[..120] + "..." : Content;

    public string TypeLabel => EntryType == WorkspaceEntryType.File ? "File" : "Text";

    public IReadOnlyList<CategoryPickerItem>? CategoryPickerItems { get; set; }

    public CategoryPickerItem? SelectedCategoryItem
    {
        // Returns null until CategoryPickerItems is assigned, or when no item matches the current
        // category.
        get => CategoryPickerItems?.FirstOrDefault(i => i.Category == Category);
        // Null is ignored, so clearing the picker leaves the category unchanged.
        set { if (value != null) { Category = value.Category; OnPropertyChanged(nameof(SelectedCategoryItem)); } }
    }

    public string CategoryLabel => Category switch
    {
        WorkspaceEntryCategory.ToneAdjustment => "Tone",
        WorkspaceEntryCategory.OutputStyle => "Style",
        WorkspaceEntryCategory.DomainContext => "Domain",
        _ => "Custom"
    };

    public string CategoryColor => Category switch
    {
        WorkspaceEntryCategory.ToneAdjustment => "#64B5F6",
        WorkspaceEntryCategory.OutputStyle => "#CE93D8",
        WorkspaceEntryCategory.DomainContext => "#81C784",
        WorkspaceEntryCategory.CustomInstruction => "#FFB74D",
        _ => "#90A4AE"
    };

    /// <summary>
    /// These are the CategoryColor hues with a leading 1A alpha byte, which gives a faint tint.
    /// </summary>
    public string CategoryBadgeBackground => Category switch
    {
        WorkspaceEntryCategory.ToneAdjustment => "#1A64B5F6",
        WorkspaceEntryCategory.OutputStyle => "#1ACE93D8",
        WorkspaceEntryCategory.DomainContext => "#1A81C784",
        WorkspaceEntryCategory.CustomInstruction => "#1AFFB74D",
        _ => "#1A90A4AE"
    };

    public bool HasFileInfo => FileSizeBytes.HasValue;
    public string FileSizeDisplay => FileSizeBytes.HasValue ? FormatFileSize(FileSizeBytes.Value) : string.Empty;

    /// <summary>
    /// 1023 gives "1023 B", 1536 gives "1.5 KB", and 1048576 gives "1.0 MB".
    /// </summary>
    private static string FormatFileSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes / (1024.0 * 1024.0):F1} MB"
    };

    public WorkspaceEntryItemViewModel(WorkspaceEntry entry)
    {
        Id = entry.Id;
        WorkspaceId = entry.WorkspaceId;
        EntryType = entry.EntryType;
        // Writing the backing fields bypasses the setters, so no change handlers or callbacks run
        // during construction.
        _title = entry.Title;
        _content = entry.Content;
        _category = entry.Category;
        _isActive = entry.IsActive;
        OriginalFileName = entry.OriginalFileName;
        FileSizeBytes = entry.FileSizeBytes;
        CreatedAtUtc = entry.CreatedAtUtc;
        // The baseline equals the loaded values, so a freshly built item is not dirty.
        _snapshot = new EntrySnapshot(_title, _content, _category, _isActive);
    }

    /// <summary>
    /// IsNew is not copied into the entry, and neither is the snapshot.
    /// </summary>
    public WorkspaceEntry ToEntry() => new()
    {
        Id = Id,
        WorkspaceId = WorkspaceId,
        EntryType = EntryType,
        Category = Category,
        IsActive = IsActive,
        Title = Title,
        Content = Content,
        OriginalFileName = OriginalFileName,
        FileSizeBytes = FileSizeBytes,
        CreatedAtUtc = CreatedAtUtc
    };

    /// <summary>
    /// A record struct copies by value and compares fields by value, so later edits cannot change a
    /// stored baseline.
    /// </summary>
    private record struct EntrySnapshot(string Title, string Content, WorkspaceEntryCategory Category, bool IsActive);
}
