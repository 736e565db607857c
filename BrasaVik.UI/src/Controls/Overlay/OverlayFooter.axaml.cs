/*
 * Avalonia code-behind whose constructor only loads this control's XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using BrasaVik.UI.ViewModels;

namespace BrasaVik.UI.Controls.Overlay;

public partial class OverlayFooter : UserControl
{
    public OverlayFooter()
    {
        InitializeComponent();
    }
}
