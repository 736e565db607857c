/*
 * Avalonia user control whose only code is a constructor that loads its layout from the paired
 * XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Services.Settings;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView()
    {
        // Builds the controls declared in the XAML; named controls exist only after this call.
        InitializeComponent();
    }
}
