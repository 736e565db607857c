using Avalonia.Controls;

namespace BrasaVik.UI.Views.Onboarding;

/// <summary>
/// Welcome screen -- first step shown to new users during onboarding.
/// </summary>
public partial class WelcomeStep : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WelcomeStep"/> class.
    /// </summary>
    public WelcomeStep()
    {
        // Builds the controls declared in WelcomeStep.axaml; named elements are null until this
        // runs.
        InitializeComponent();
    }
}
