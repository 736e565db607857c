// Nested AI models settings section.
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

namespace BrasaVik.UI.Views.Settings;

public partial class AiModelsSettingsView : UserControl
{
    /// <summary>
    /// Builds the control's content from its paired AXAML markup; named child controls exist only
    /// after this call.
    /// </summary>
    public AiModelsSettingsView() => InitializeComponent();
}
