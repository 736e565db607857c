using CommunityToolkit.Mvvm.ComponentModel;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// One row in the "languages to offer" multi-select list: a language code, its
/// display name, and whether it's the global preferred language.
/// </summary>
public partial class SelectableLanguageItem : ObservableObject
{
    public string Code { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Marks the global preferred language; this is separate from IsSelected, which tracks whether
    /// the row is ticked in the list.
    /// </summary>
    [ObservableProperty]
    private bool _isDefault;
}
