/*
 * Avalonia user control code-behind; the constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Controls.Overlay;

public partial class OverlayCopyModePanel : UserControl
{
    public OverlayCopyModePanel()
    {
        InitializeComponent();
    }
}
