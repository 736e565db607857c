/*
 * Builds the signup view's controls from its markup when the view is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views;

public partial class PlatformSignupView : UserControl
{
    public PlatformSignupView()
    {
        InitializeComponent();
    }
}
