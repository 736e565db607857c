/*
 * Builds a translucent brush whose colour tracks the control's AmberColor resource.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace BrasaVik.UI.Views.Settings
{
    public partial class ByokProviderSettingsView : UserControl
    {
        private IBrush CreateAmberTintBrush()
        {
            var brush = new SolidColorBrush();
            // Binding to the resource observable keeps the colour current whenever the resolved
            // resource changes.
            brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable("AmberColor"));
            // Opacity scales the whole brush, so the amber shows at 18%.
            brush.Opacity = .18;
            return brush;
        }
    }
}
