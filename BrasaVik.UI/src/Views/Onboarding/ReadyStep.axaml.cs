/*
 * Backs a user control whose constructor only loads the layout from its paired XAML file.
 */
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Onboarding;

public partial class ReadyStep : UserControl
{
    public ReadyStep()
    {
        InitializeComponent();
    }
}
