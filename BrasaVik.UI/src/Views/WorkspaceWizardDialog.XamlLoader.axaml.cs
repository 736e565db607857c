/*
 * Constructs the wizard dialog window, loading its controls from the matching Avalonia markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views;

public partial class WorkspaceWizardDialog : Window
{
    public WorkspaceWizardDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
