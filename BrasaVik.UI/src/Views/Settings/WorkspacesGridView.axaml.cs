/*
 * Code-behind for a grid of workspace cards in settings, where tapping a card opens that
 * workspace's detail and a kebab button opens an actions menu. Both handlers take the card's
 * WorkspaceItemViewModel from the control's Tag and the WorkspacesSettingsViewModel from
 * DataContext, and do nothing if either is missing. The menu is built anew on each click. Each
 * item runs a view-model command only after CanExecute allows it, except delete, which calls a
 * view-model method directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class WorkspacesGridView : UserControl
{
    public WorkspacesGridView()
    {
        InitializeComponent();
    }

    // Whole-card tap opens the workspace detail. Taps on a button inside the
    // card (pin, kebab) bubble to the card border with that button as Source,
    // so we bail out when the source is inside a button.
    private void OnCardTapped(object? sender, TappedEventArgs e)
    {
        // The search walks upward from the tapped visual, so a tap on anything nested inside a
        // button is ignored here.
        if (e.Source is Visual v && v.FindAncestorOfType<Button>() != null) return;
        // Only a Border whose Tag holds a WorkspaceItemViewModel can navigate; taps from any other
        // sender do nothing.
        if (sender is Border { Tag: WorkspaceItemViewModel ws } &&
            DataContext is WorkspacesSettingsViewModel vm)
            vm.NavigateToDetailCommand.Execute(ws);
    }

    // Per-card flyout (Pin, Set Default, Status, Clone, Delete).
    // Commands live on WorkspacesSettingsViewModel; the button tag is the
    // card's WorkspaceItemViewModel.
    private void OnKebabClick(object? sender, RoutedEventArgs e)
    {
        // Set before the guards, so the Click stops routing to ancestors even when a guard below
        // returns early.
        e.Handled = true;
        if (sender is not Button btn) return;
        if (btn.Tag is not WorkspaceItemViewModel workspace) return;
        if (DataContext is not WorkspacesSettingsViewModel vm) return;

        // A fresh flyout on each click makes the labels and enabled states match the workspace's
        // current IsPinned, IsDefault and IsActive values.
        var flyout = new MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedRight };

        // The header switches between the unpin and pin keys based on IsPinned.
        var pinItem = new MenuItem
        {
            Header = workspace.IsPinned
                ? vm.GetLocalizedString("settings.workspaces.unpin")
                : vm.GetLocalizedString("settings.workspaces.pinIt"),
            Icon = new PathIcon { Width = 14, Height = 14, 
                Data = Avalonia.Media.PathGeometry.Parse("M12 17.27L18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z") },
        };
        pinItem.Click += (_, _) => { if (vm.TogglePinCommand.CanExecute(workspace)) vm.TogglePinCommand.Execute(workspace); };
        flyout.Items.Add(pinItem);

        // For the workspace that is already the default, this item is disabled and shows a check
        // icon instead.
        var defaultItem = new MenuItem
        {
            Header = vm.GetLocalizedString("settings.workspaces.setAsDefault"),
            IsEnabled = !workspace.IsDefault,
        };
        if (workspace.IsDefault)
            defaultItem.Icon = new PathIcon { Width = 14, Height = 14, Foreground = Avalonia.Media.Brushes.YellowGreen,
                Data = Avalonia.Media.PathGeometry.Parse("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z") };
        defaultItem.Click += (_, _) =>
        {
            if (vm.SetAsDefaultFromGridCommand.CanExecute(workspace)) vm.SetAsDefaultFromGridCommand.Execute(workspace);
        };
        flyout.Items.Add(defaultItem);
        flyout.Items.Add(new Separator());

        // The label names the opposite of the current IsActive state, so the click toggles it.
        var statusItem = new MenuItem { Header = workspace.IsActive ? "Set Inactive" : "Set Active" };
        statusItem.Click += (_, _) => { if (vm.ToggleStatusCommand.CanExecute(workspace)) vm.ToggleStatusCommand.Execute(workspace); };
        flyout.Items.Add(statusItem);
        flyout.Items.Add(new Separator());

        var cloneItem = new MenuItem
        {
            Header = vm.GetLocalizedString("settings.workspaces.cloneWorkspace"),
            Icon = new PathIcon { Width = 14, Height = 14, 
                Data = Avalonia.Media.PathGeometry.Parse("M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z") },
        };
        cloneItem.Click += (_, _) => { if (vm.CloneWorkspaceCommand.CanExecute(workspace)) vm.CloneWorkspaceCommand.Execute(workspace); };
        flyout.Items.Add(cloneItem);
        flyout.Items.Add(new Separator());

        var deleteItem = new MenuItem
        {
            Header = vm.GetLocalizedString("settings.workspaces.deleteWorkspace"),
            Icon = new PathIcon { Width = 14, Height = 14, Foreground = Avalonia.Media.Brushes.IndianRed,
                Data = Avalonia.Media.PathGeometry.Parse("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z") },
            Foreground = Avalonia.Media.Brushes.IndianRed,
        };
        // No CanExecute check runs here, and nothing awaits what the call returns.
        deleteItem.Click += (_, _) => vm.DeleteWorkspaceFromGridAsync(workspace);
        flyout.Items.Add(deleteItem);

        // The flyout opens anchored to the kebab button that was clicked.
        flyout.ShowAt(btn);
    }
}
