/*
 * Code-behind for an Avalonia user control that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Settings;

public partial class ConfigurationSettingsView : UserControl
{
    public ConfigurationSettingsView()
    {
        // Without this call the control shows none of its XAML-declared content.
        InitializeComponent();
    }
}
