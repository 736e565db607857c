/*
 * Avalonia code-behind; constructing the control just loads its layout from XAML.
 */
using Avalonia.Controls;
using BrasaVik.UI.ViewModels;

namespace BrasaVik.UI.Controls.Overlay;

public partial class OverlayLanguagePicker : UserControl
{
    public OverlayLanguagePicker()
    {
        InitializeComponent();
    }
}
