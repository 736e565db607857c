/*
 * Builds in code the controls for the workspace panel's list templates: item and selection text
 * blocks bind their text to the data item's Name, and items are laid out on a virtualizing stack
 * panel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;

namespace BrasaVik.UI.Views.Settings;

public partial class WorkspaceDetailPanel : UserControl
{
    private static class ListTemplates
    {
        public static object BuildItemText(IServiceProvider? services)
        {
            var text = new TextBlock();
            // The path is relative, so it resolves against the DataContext that the template host
            // gives this text block.
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        public static object BuildSelectionText(IServiceProvider? services)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        public static object BuildItemsPanel(IServiceProvider? services)
        {
            // Each call returns a fresh panel, because an Avalonia control can have only one
            // parent.
            return new VirtualizingStackPanel();
        }
    }
}
