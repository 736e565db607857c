/*
 * Copies the string held in a clicked copy-icon button's Tag to the clipboard, and builds text
 * items that show workspace options by DisplayName.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views.Settings;

public partial class HistoryDetailDrawer : UserControl
{
    // Workspace picker rows and the picked value show the option's DisplayName.
    private static Control BuildWorkspaceOptionItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
    private static Control BuildSelectedWorkspaceOptionItem() => BuildWorkspaceOptionItem();

    private async void OnCopyIconClick(object? sender, RoutedEventArgs e)
    {
        // Only a button with the copy-icon class and a non-empty string Tag is handled, so other
        // clicks do nothing.
        if (e.Source is Button { Classes: var classes } button && classes.Contains("copy-icon")
            && button.Tag is string content && !string.IsNullOrEmpty(content))
        {
            // When the control has no TopLevel, the clipboard is null and nothing is copied.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(content);
        }
    }
}
