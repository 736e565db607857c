using Avalonia.Controls;

namespace BrasaVik.UI.Controls.Overlay;

/// <summary>
/// Project/folder picker shown in the overlay (max 220 wide). Carries the
/// `smart` class in smart mode. Hidden when workspace detection produces no
/// candidate.
/// </summary>
public partial class OverlayWorkspacePicker : UserControl
{
    /// <summary>
    /// Picker binds to OverlayViewModel; it hides via the negated HasNoWorkspaceCandidates, not a
    /// count check.
    /// </summary>
    public OverlayWorkspacePicker() => InitializeComponent();
}
