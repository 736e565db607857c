/*
 * Code-behind for the vocabulary settings page; it passes user actions to a
 * GlobalVocabularyViewModel taken from the DataContext, and every handler does nothing when the
 * DataContext is another type. Assigning that view model starts its load command. The add button
 * opens a modal dialog owned by the enclosing SettingsWindow and hands the accepted text and
 * rejected terms back. The domain button shows a menu of presets, built once, whose
 * comma-separated terms are added through the view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.ViewModels;
using BrasaVik.Core.Workspaces;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Views.Settings;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views.Settings;

/// <summary>The Recognition Vocabulary page.</summary>
public partial class GlobalVocabularySettingsView : UserControl
{
    public GlobalVocabularySettingsView()
    {
        InitializeComponent();
        // Subscribing in the constructor means each later DataContext assignment to a
        // GlobalVocabularyViewModel starts a load.
        DataContextChanged += OnDataContextChanged;
    }

    // The settings window this page is shown in owns the dialogs opened from it.
    private SettingsWindow? OwnerWindow => TopLevel.GetTopLevel(this) as SettingsWindow;

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is GlobalVocabularyViewModel vm)
        {
            // ExecuteAsync is started without await, so this handler returns before loading
            // finishes.
            vm.LoadCommand.ExecuteAsync(null);
        }
    }

    private void OnToggleHowItWorks(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GlobalVocabularyViewModel vm)
        {
            vm.IsHowItWorksExpanded = !vm.IsHowItWorksExpanded;
        }
    }

    /// <summary>
    /// Opens the batch-add dialog and relays the accepted and rejected terms to the ViewModel.
    /// </summary>
    private async void OnAddEntriesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GlobalVocabularyViewModel vm)
        {
            return;
        }

        var owner = OwnerWindow;
        // Without a SettingsWindow as top level there is no owner for the modal dialog, so the
        // click is ignored.
        if (owner is null)
        {
            return;
        }

        var submission = await new AddVocabularyDialog().ShowDialog<VocabularyAddSubmission?>(owner);
        if (submission is null)
        {
            return; // cancelled — leave the list untouched.
        }

        // Whitespace-only accepted text skips the add command, but rejected terms are still
        // reported below.
        if (!string.IsNullOrWhiteSpace(submission.AcceptedText))
        {
            await vm.AddBatchCommand.ExecuteAsync(submission.AcceptedText);
        }

        vm.ReportRejectedTerms(submission.RejectedTerms);
    }

    private MenuFlyout? _domainVocabFlyout;

    /// <summary>
    /// Adds the chosen domain preset's seed terms to the document. The comma-separated
    /// vocabulary value is split into individual terms.
    /// </summary>
    private void OnAddDomainVocabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
        {
            return;
        }

        if (DataContext is not GlobalVocabularyViewModel vm)
        {
            return;
        }

        // The flyout is built on the first click and reused, and its item handlers keep the view
        // model and localization service captured at that moment.
        if (_domainVocabFlyout == null)
        {
            var loc = App.Services.GetRequiredService<BrasaVik.Abstractions.Localization.ILocalizationService>();
            _domainVocabFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            foreach (var preset in WorkspaceDomainPresetLibrary.All)
            {
                var menuItem = new MenuItem { Header = loc.GetString(preset.DisplayNameKey) };
                // Copying the key into a local gives each item's handler its own preset key.
                var capturedVocabKey = preset.VocabulariesKey;
                menuItem.Click += async (_, _) =>
                {
                    // The localized vocabulary string is looked up when the item is clicked, then
                    // split into terms.
                    var terms = WorkspaceItemViewModel.ParseCommaSeparated(loc.GetString(capturedVocabKey));
                    await vm.AddDomainTermsAsync(terms);
                };
                _domainVocabFlyout.Items.Add(menuItem);
            }
        }

        _domainVocabFlyout.ShowAt(btn);
    }
}
