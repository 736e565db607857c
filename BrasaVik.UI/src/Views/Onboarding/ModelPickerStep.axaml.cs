/*
 * Code-behind for an Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Onboarding;

public partial class ModelPickerStep : UserControl
{
    public ModelPickerStep()
    {
        InitializeComponent();
    }
}
