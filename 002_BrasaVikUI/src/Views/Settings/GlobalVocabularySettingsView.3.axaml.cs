using Avalonia.Controls;
using Avalonia.Interactivity;
using BrasaVik.Core.ViewModels;
using BrasaVik.UI.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// View for the Global vocabulary settings page.
/// </summary>
public partial class GlobalVocabularySettingsView : UserControl
{
    /// <summary>
    /// Removes a vocabulary term only after the user confirms; returns silently without a view
    /// model, an owner window, or a button tagged with a row.
    /// </summary>
    private async void OnRemoveTermClicked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not GlobalVocabularyViewModel vm) return;
        if (OwnerWindow is not { } owner) return;
        if (sender is not Button { Tag: VocabularyRowViewModel term }) return;

        var loc = App.Services.GetRequiredService<BrasaVik.Abstractions.Localization.ILocalizationService>();
        // Shows "term -> replacement" when a replacement exists, else just the term.
        string display = string.IsNullOrWhiteSpace(term.Replacement)
            ? term.Term
            : $"{term.Term} -> {term.Replacement}";
        owner.ShowDimming();
        bool confirmed;
        try
        {
            confirmed = await ConfirmationDialog.ShowAsync(
                owner,
                loc.GetString("settings.vocabulary.deleteConfirm.title"),
                loc.GetString("settings.vocabulary.deleteConfirm.message", display),
                loc.GetString("common.delete"),
                isDestructive: true,
                cancelText: loc.GetString("common.cancel"));
        }
        finally
        {
            // In finally so the window is undimmed even if the dialog throws, and always before
            // the removal runs.
            owner.HideDimming();
        }
        // Cancel leaves the term untouched.
        if (!confirmed) return;
        await vm.RemoveCommand.ExecuteAsync(term);
    }
}
