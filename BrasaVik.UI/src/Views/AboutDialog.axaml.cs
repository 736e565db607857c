using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BrasaVik.UI.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();

        var version = typeof(AboutDialog).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        VersionText.Text = $"Version {version}";
        CopyrightText.Text = "© 2026 BrasaVik";
    }

    public static async Task ShowAsync(Window owner)
    {
        var dialog = new AboutDialog();
        // The returned task finishes only when the dialog closes.
        await dialog.ShowDialog(owner);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
