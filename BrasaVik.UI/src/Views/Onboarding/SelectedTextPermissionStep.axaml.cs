/*
 * Backs a user control; the constructor's only job is loading the markup declared in XAML.
 */
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Onboarding;

public partial class SelectedTextPermissionStep : UserControl
{
    public SelectedTextPermissionStep()
    {
        InitializeComponent();
    }
}
