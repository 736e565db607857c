/*
 * Once loaded, gives the matching view model the window hosting this view.
 */
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Settings;

public partial class HandsFreeSettingsView : UserControl
{
    public HandsFreeSettingsView()
    {
        InitializeComponent();
        // Waits for Loaded because the control has no top level before it is attached.
        Loaded += (_, _) =>
        {
            if (DataContext is ViewModels.Settings.HandsFreeSettingsViewModel vm) vm.HostWindow = TopLevel.GetTopLevel(this) as Window;
        };
    }
}
