using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// Audio device configuration: microphone picker, sound effects, dictation mode,
/// recording limits and audio processing options.
/// </summary>
public partial class AudioSettingsView : UserControl
{
    /// <summary>
    /// Holds no logic; behaviour comes from the bound AudioSettingsViewModel via compiled bindings.
    /// </summary>
    public AudioSettingsView()
    {
        // Must run first so the controls declared in the XAML exist before use.
        InitializeComponent();
    }
}
