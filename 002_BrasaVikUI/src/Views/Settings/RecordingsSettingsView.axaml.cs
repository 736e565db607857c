using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Settings;

public class RecordingsSettingsView : UserControl
{
    public RecordingsSettingsView()
    {
        // Loads the paired .axaml, which sets the compiled bindings to
        // RecordingsSettingsViewModel.
        InitializeComponent();
    }

    /// <summary>
    /// Kept out of coverage: it only hands loading to Avalonia's XAML loader.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
