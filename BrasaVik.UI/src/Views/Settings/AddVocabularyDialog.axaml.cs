/*
 * Code-behind for a dialog window that gets a vocabulary submission from its view model and
 * returns it as the dialog result, or null on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BrasaVik.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views.Settings;

public partial class AddVocabularyDialog : Window
{
    public AddVocabularyDialog()
    {
        InitializeComponent();
        // If App.Services is null, the view model receives a null localization service.
        DataContext = new AddVocabularyDialogViewModel(App.Services?.GetService<BrasaVik.Abstractions.Localization.ILocalizationService>());
    }

    private void AddButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AddVocabularyDialogViewModel vm)
        {
            var submission = vm.TryBuildSubmission();
            // A null submission leaves the dialog open.
            if (submission is not null)
                Close(submission);
        }
        else
        {
            // Without the expected view model, the dialog closes with a null result, just as
            // Cancel does.
            Close(null);
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(null);
}
