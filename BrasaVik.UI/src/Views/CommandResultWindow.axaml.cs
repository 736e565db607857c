/*
 * Window that loads its Avalonia markup on construction and closes itself when its click handler
 * runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views;

public partial class CommandResultWindow : Window
{
    public CommandResultWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Ignores the sender and event data, so any event routed here closes the window.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
