/*
 * Scrolls the grid to its end when the settings view model reports a workspace cloned from the
 * grid, hooking that event once the view model becomes the data context.
 */
using Avalonia.Controls;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class WorkspacesSettingsView : UserControl
{
    public WorkspacesSettingsView()
    {
        InitializeComponent();

        this.DataContextChanged += (_, _) =>
        {
            if (DataContext is WorkspacesSettingsViewModel vm)
                vm.WorkspaceClonedFromGrid += OnWorkspaceClonedFromGrid;
        };
    }

    private void OnWorkspaceClonedFromGrid()
    {
        // If no control named GridScrollViewer is found, the lookup yields null and nothing
        // scrolls.
        var scrollViewer = this.FindControl<ScrollViewer>("GridScrollViewer");
        scrollViewer?.ScrollToEnd();
    }
}
