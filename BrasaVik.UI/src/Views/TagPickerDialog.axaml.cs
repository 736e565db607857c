/*
 * Shows a modal window for choosing workspace tags from an app list and a tag list, and returns
 * the chosen tag names, or null if the user dismisses it. ShowAsync builds a
 * WorkspaceWizardViewModel fixed at step 2 and an AppPickerViewModel, and binds the picker to the
 * wizard's AppTags. It then shows the dialog and, once it closes, unbinds and clears the handlers.
 * The result is set only by the add-selected-tags handler or the view model's CloseRequested
 * event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using BrasaVik.UI.Controls.AppPicker;
using BrasaVik.UI.ViewModels.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BrasaVik.UI.Views;

public partial class TagPickerDialog : Window
{
    /// <summary>
    /// Stays null unless a confirm path assigns it, so Escape, cancel or the close button make
    /// ShowAsync return null.
    /// </summary>
    private IReadOnlyList<string>? _result;
    private AppPickerViewModel? _appPicker;

    public TagPickerDialog()
    {
        InitializeComponent();
        SetupTitleBar();
    }

    private void SetupTitleBar()
    {
        var titleBarArea = this.FindControl<Border>("TitleBarArea");
        if (titleBarArea is null) return;

        titleBarArea.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        // On macOS the custom close button is hidden; on other platforms the window keeps only its
        // border.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var closeBtn = this.FindControl<Button>("CloseButton");
            if (closeBtn is not null)
                closeBtn.IsVisible = false;
        }
        else
        {
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    private void OnAddSelectedTags(object? sender, RoutedEventArgs e)
    {
        // Merges the wizard's selected tags with picker names that never resolved to an app, then
        // drops case-insensitive duplicates, so "Chat" then "chat" keeps only "Chat".
        var tags = DataContext is WorkspaceWizardViewModel vm
            ? new List<string>(vm.AllSelectedTags)
            : new List<string>();

        if (_appPicker is not null)
            tags.AddRange(_appPicker.GetUnresolvedPendingSelectedNames());

        _result = tags.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        // The base handler still runs after Escape is handled.
        base.OnKeyDown(e);
    }

    public static async Task<IReadOnlyList<string>?> ShowAsync(
        Window owner,
        BrasaVik.Abstractions.Localization.ILocalizationService loc,
        BrasaVik.Abstractions.SystemIntegration.IInstalledAppService appService,
        IReadOnlyList<string>? existingTags = null)
    {
        var vm = new WorkspaceWizardViewModel(loc);
        vm.CurrentStep = 2;
        var picker = new AppPickerViewModel(appService)
        {
            ShowAutoDetectToggle = false,
            ShowManualEntry = false,
            UseInternalScroll = true,
            ShowMoreAppsButton = false,
        };

        if (existingTags is { Count: > 0 })
        {
            // Any existing tags the picker cannot match to an app are handed back through the
            // callback so the wizard preselects them.
            picker.SetPendingSelection(existingTags);
            picker.UnmatchedPendingTagsResolved = (IReadOnlyList<string> unmatched) =>
            {
                vm.PreSelectTags(unmatched);
            };
        }

        var dialog = new TagPickerDialog { DataContext = vm, _appPicker = picker };
        dialog.AppPickerView.DataContext = picker;

        var unbindTags = AppPickerTagSync.Bind(picker, vm.AppTags);

        vm.CloseRequested += result =>
        {
            dialog._result = result.Tags;
            dialog.Close();
        };
        vm.CancelRequested += () => dialog.Close();
        // Not awaited, so apps load while the dialog opens.
        picker.LoadRunningThenInstalledAsync();

        await dialog.ShowDialog(owner);

        // Runs after the dialog closes and detaches both view models from the closed window.
        unbindTags();
        picker.UnmatchedPendingTagsResolved = null;
        vm.Cleanup();
        dialog.DataContext = null;

        return dialog._result;
    }
}
