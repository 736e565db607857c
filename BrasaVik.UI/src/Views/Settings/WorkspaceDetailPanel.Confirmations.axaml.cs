/*
 * Confirmation prompts for the workspace detail panel. One asks how a workspace that inherits the
 * global vocabulary should combine it with its own; another confirms moving the default flag from
 * one workspace to another. Both write their results back to the selected workspace on the view
 * model. Load and resize events re-sync the detail content width.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class WorkspaceDetailPanel : UserControl
{
    /// <summary>
    /// The dialog's confirm button means "append on top of Global" and its cancel button means "use
    /// only this workspace's", so the returned bool picks the mode directly.
    /// </summary>
    private async void PromptVocabularyComposition(WorkspacesSettingsViewModel vm)
    {
        if (vm.SelectedWorkspace == null)
            return;

        if (!vm.SelectedWorkspace.GlobalLayerVocabularyInherit)
            return;

        var owner = OwnerWindow;
        if (owner == null)
        {
            // Fallback: if we can't show the popup, default to On
            vm.SelectedWorkspace.GlobalLayerVocabularyOn = true;
            return;
        }

        bool appendOnTop = await ConfirmationDialog.ShowAsync(owner,
            "Apply domain vocabulary",
            "How should this workspace use its vocabulary?\n\n" +
            "• Append on top of Global — your global terms plus these.\n" +
            "• Use only this workspace's vocabulary — ignore the global list here.",
            "Append on top of Global",
            isDestructive: true,
            cancelText: "Use only this workspace's");

        // On and Off are set as a complementary pair, so the result leaves exactly one of them
        // true.
        vm.SelectedWorkspace.GlobalLayerVocabularyOn = appendOnTop;
        vm.SelectedWorkspace.GlobalLayerVocabularyOff = !appendOnTop;
    }

    private async void OnSetAsDefaultClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkspacesSettingsViewModel vm) return;
        if (vm.SelectedWorkspace == null) return;
        if (vm.SelectedWorkspace.IsDefault) return;

        // A confirmation is shown only when another workspace already holds the default flag. If
        // none does, the selection becomes default silently.
        var currentDefault = vm.Workspaces.FirstOrDefault(w => w.IsDefault && w.Id != vm.SelectedWorkspace.Id);
        if (currentDefault != null)
        {
            var owner = OwnerWindow;
            // Without an owner window no dialog can be shown, and the change goes ahead
            // unconfirmed.
            if (owner != null)
            {
                bool confirmed = await ConfirmationDialog.ShowAsync(owner,
                    "Change default workspace?",
                    $"\"{currentDefault.Name}\" is currently your default workspace. " +
                    $"Use \"{vm.SelectedWorkspace.Name}\" as the default instead?\n\n" +
                    "This takes effect when you click Save Workspace.",
                    "Use as default",
                    isDestructive: true,
                    cancelText: "Cancel");
                if (!confirmed) return;
            }
        }

        // This clears every other default rather than just the one found above, so a single
        // default remains even if several were flagged.
        foreach (var ws in vm.Workspaces.Where(w => w.Id != vm.SelectedWorkspace.Id && w.IsDefault))
            ws.IsDefault = false;

        vm.SelectedWorkspace.IsDefault = true;
    }

    private void OnDetailSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The width is re-synced both on first load and on every later size change.
        SyncDetailContentWidth();
    }

    private void OnDetailLoaded(object? sender, RoutedEventArgs e)
    {
        SyncDetailContentWidth();
    }
}
