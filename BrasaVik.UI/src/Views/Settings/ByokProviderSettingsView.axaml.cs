/*
 * Avalonia user control that fills in its content through Populate when constructed.
 */
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Settings;

public partial class ByokProviderSettingsView : UserControl
{
    public ByokProviderSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hands Populate this control twice, once wrapped in LayoutTarget and once directly.
    /// </summary>
    private void InitializeComponent() => Populate(new LayoutTarget(this), this);
}
