/*
 * Builds this overlay window's visual tree from its XAML markup whenever it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views;

public partial class ListeningOverlayWindow : Window
{
    public ListeningOverlayWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
