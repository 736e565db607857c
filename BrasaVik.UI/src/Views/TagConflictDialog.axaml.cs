/*
 * Presents a modal list of tag conflicts and reports how the user wants them resolved. ShowAsync
 * formats each pair through localization, shows the window modally, then reads Resolution, which
 * only the Apply and Cancel handlers set before closing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrasaVik.Abstractions.Localization;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views;

public partial class TagConflictDialog : Window
{
    /// <summary>
    /// Closing the window without either button leaves this at the enum's default value.
    /// </summary>
    public TagConflictResolution Resolution { get; private set; }

    public TagConflictDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the dialog and returns the selected resolution.
    /// Caller supplies the list of tag conflicts as (TagA, TagB) pairs.
    /// </summary>
    public static async Task<TagConflictResolution> ShowAsync(
        Window? owner,
        List<(string TagA, string TagB)> conflicts,
        ILocalizationService loc)
    {
        var dialog = new TagConflictDialog();
        var items = new List<string>();

        foreach (var (tagA, tagB) in conflicts)
        {
            items.Add(loc.GetString("dialog.tagConflict.conflictItem", tagA, tagB));
        }

        dialog.ConflictList.ItemsSource = items;

        // Completes only once the dialog has closed, through a handler or the window itself.
        await dialog.ShowDialog(owner!);
        return dialog.Resolution;
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        // If no radio button is checked, Resolution keeps its previous value.
        if (MoveHereRadio.IsChecked == true)
            Resolution = TagConflictResolution.MoveHere;
        else if (KeepDuplicatesRadio.IsChecked == true)
            Resolution = TagConflictResolution.KeepDuplicates;
        else if (EditTagsRadio.IsChecked == true)
            Resolution = TagConflictResolution.EditTags;

        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Resolution = TagConflictResolution.Cancelled;
        Close();
    }
}
