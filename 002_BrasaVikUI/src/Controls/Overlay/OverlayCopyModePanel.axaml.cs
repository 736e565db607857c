using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Controls.Overlay;

public class OverlayCopyModePanel : UserControl
{
    public OverlayCopyModePanel()
    {
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
