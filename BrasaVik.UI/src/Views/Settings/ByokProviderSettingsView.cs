/*
 * Avalonia user control whose layout comes from its XAML; the item template's binding has no path,
 * so each item itself passes through the localization converter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BrasaVik.UI.Localization;

namespace BrasaVik.UI.Views.Settings;

public partial class ByokProviderSettingsView : UserControl
{
    // Item template that shows a model type as its localized name.
    private static readonly FuncDataTemplate<object> ModelTypeItemTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding
        {
            Converter = ModelTypeToLocalizedConverter.Instance
        },
        FontSize = 12d
    });

    /// <summary>
    /// Markup is loaded during construction, so the XAML-defined content exists once the
    /// constructor returns.
    /// </summary>
    public ByokProviderSettingsView() => InitializeComponent();

    /// <summary>
    /// Load applies the XAML paired with this partial class to this instance.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
