/*
 * Loads this user control's Avalonia markup at runtime.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class WorkspaceDetailPanel : UserControl
{
    /// <summary>
    /// Builds this instance's controls from its matching markup.
    /// </summary>
    private void InitializeComponent()
        => AvaloniaXamlLoader.Load(this);
}
