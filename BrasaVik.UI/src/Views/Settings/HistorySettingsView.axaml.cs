/*
 * Code-behind for a history settings view that turns pointer, click and key input into view model
 * commands. Tunnel-phase pointer handlers climb from the event source to the nearest element with
 * the "expandable-content" class. For a record whose CanExpand is true, they show a hand cursor
 * and toggle expansion on a left press outside any Button. The constructor and DataContext handler
 * give the view models clipboard and confirmation callbacks, and the drawer closes from the
 * dimming overlay or Escape.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BrasaVik.UI.ViewModels.Settings;
using Avalonia.Input.Platform;

namespace BrasaVik.UI.Views.Settings;

public partial class HistorySettingsView : UserControl
{
    private void InitializeComponent() => PopulateLayout(new LayoutTarget(this), this);

    private Control DimmingOverlay => this.FindControl<Control>("DimmingOverlay")!;

    private ScrollViewer HistoryScrollViewer => this.FindControl<ScrollViewer>("HistoryScrollViewer")!;

    public HistorySettingsView()
    {
        // Must run before DimmingOverlay is read below, since the control properties look elements
        // up by name and assume they exist.
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;

        // Bubble-phase handler receives Click from every button in the view; OnCopyTaggedClick
        // ignores buttons whose Tag is not a non-empty string.
        AddHandler(Button.ClickEvent, OnCopyTaggedClick, RoutingStrategies.Bubble);

        // Tunnel routing lets the view see presses before the child controls under the pointer can
        // mark them handled.
        AddHandler(
            PointerPressedEvent,
            OnExpandableContentClick,
            RoutingStrategies.Tunnel);

        AddHandler(
            PointerEnteredEvent,
            OnPointerEnteredExpandable,
            RoutingStrategies.Tunnel);

        AddHandler(
            PointerExitedEvent,
            OnPointerExitedExpandable,
            RoutingStrategies.Tunnel);

        DimmingOverlay.PointerPressed += OnDimmingOverlayPressed;

        AddHandler(
            KeyDownEvent,
            OnKeyDownForDrawer,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);

        // Assigned through the type name, so the callback is shared by all records and the most
        // recently constructed view supplies the TopLevel.
        TransactionRecordViewModel.CopyToClipboard = async text =>
        {
            if (string.IsNullOrEmpty(text))
                return;

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(text);
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is HistorySettingsViewModel vm)
        {
            // If the top level is not a Window, the callback returns true and the caller proceeds
            // without asking.
            vm.ConfirmAsync = async (title, message) =>
            {
                var window = TopLevel.GetTopLevel(this) as Window;
                return window is null || await ConfirmationDialog.ShowAsync(window, title, message, "Delete", true);
            };

            vm.PropertyChanged += (_, args) =>
            {
                // Resetting Offset scrolls back to the top whenever IsEmpty changes, in either
                // direction.
                if (args.PropertyName == "IsEmpty")
                    HistoryScrollViewer.Offset = default;
            };
        }
    }

    private void OnPointerEnteredExpandable(object? sender, PointerEventArgs e)
    {
        if (e.Source is Control { } source &&
            FindExpandableAncestor(source) is { } container &&
            container.DataContext is TransactionRecordViewModel { CanExpand: true })
        {
            container.Cursor = new Cursor(StandardCursorType.Hand);
        }
    }

    private void OnPointerExitedExpandable(object? sender, PointerEventArgs e)
    {
        if (e.Source is Control { } source &&
            FindExpandableAncestor(source) is { } container)
        {
            container.Cursor = Cursor.Default;
        }
    }

    private void OnExpandableContentClick(object? sender, PointerPressedEventArgs e)
    {
        // Only left presses toggle; other buttons pass through unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // Presses on a button inside an expandable row go to that button instead of toggling the
        // row.
        if (e.Source is Control { } source && IsInsideButton(source))
            return;

        if (e.Source is Control { } src &&
            FindExpandableAncestor(src) is { } container &&
            container.DataContext is TransactionRecordViewModel { CanExpand: true } vm)
        {
            vm.ToggleExpandCommand.Execute(null);
            // Marking the press handled during tunneling keeps it from reaching the children.
            e.Handled = true;
        }
    }

    private static bool IsInsideButton(Control source)
    {
        var current = source;
        while (current is not null)
        {
            if (current is Button)
                return true;
            // Walks the Parent chain, so a button reached only through the visual tree is not
            // detected.
            current = current.Parent as Control;
        }
        return false;
    }

    private static Control? FindExpandableAncestor(Control? source)
    {
        while (source is not null)
        {
            // The source itself counts, so the returned element may be the one that raised the
            // event.
            if (source.Classes.Contains("expandable-content"))
                return source;
            source = source.Parent as Control;
        }
        return null;
    }

    private void OnViewDetailClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistorySettingsViewModel vm) return;

        if (sender is not MenuItem menuItem) return;

        // Primary: DataContext is TransactionRecordViewModel
        if (menuItem.DataContext is TransactionRecordViewModel recordVm)
        {
            vm.OpenDrawerCommand.Execute(recordVm);
            return;
        }

        // Fallback: Walk up ContextMenu PlacementTarget
        for (var current = (StyledElement?)menuItem; current is not null; current = current.Parent)
        {
            if (current is ContextMenu { PlacementTarget.DataContext: TransactionRecordViewModel fallbackVm })
            {
                vm.OpenDrawerCommand.Execute(fallbackVm);
                return;
            }
        }
    }

    private void OnDimmingOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        // Closes the drawer without checking IsDrawerOpen, unlike the Escape handler.
        if (DataContext is HistorySettingsViewModel vm)
        {
            vm.CloseDrawerCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnKeyDownForDrawer(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not HistorySettingsViewModel vm) return;
        if (!vm.IsDrawerOpen) return;

        vm.CloseDrawerCommand.Execute(null);
        e.Handled = true;
    }

    private async void OnCopyTaggedClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Visual visual) return;
        // includeSelf lets the source be the button itself or any visual in its content, such as
        // inner text.
        if (visual.FindAncestorOfType<Button>(includeSelf: true)?.Tag as string is not { Length: > 0 } text) return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }
}
