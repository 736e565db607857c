using Avalonia.Controls;

namespace BrasaVik.UI.Controls.Overlay;

/// <summary>
/// Live transcript block: the confirmed text, followed by the provisional
/// text that is still being transcribed, which pulses while it is shown.
/// Always mounted (StackPanel keeps a stable MinHeight of one line) so the
/// surrounding layout neither jumps when the preview appears nor clips when
/// it disappears.
/// </summary>
public partial class OverlayLiveTranscript : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML, whose bindings expect an OverlayViewModel as
    /// DataContext; MinHeight 22 keeps one line reserved when both texts are empty.
    /// </summary>
    public OverlayLiveTranscript() => InitializeComponent();
}
