/*
 * Code-behind for an Avalonia user control whose layout is defined in markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Loads the declared markup; named child controls exist only after this call.
        InitializeComponent();
    }
}
