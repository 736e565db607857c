/*
 * Builds a brush that tracks the "AmberColor" resource, drawn at 18% opacity.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BrasaVik.UI.Views.Settings;

public partial class OnDeviceModelsView : UserControl
{
    private SolidColorBrush BuildAmberTintBrush()
    {
        var brush = new SolidColorBrush();
        // Binding rather than a one-time lookup, so changes to the resource recolor the brush.
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable("AmberColor"));
        brush.Opacity = 0.18;
        return brush;
    }
}
