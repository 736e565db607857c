using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrasaVik.UI.Localization;

namespace BrasaVik.UI.Views;

/// <summary>
/// Modal subscription gate shown when a blocked action is attempted. Offers closing,
/// switching the model and the upgrade link. The reason text is set by the caller.
/// </summary>
public partial class TierGateDialog : Window
{
    /// <summary>
    /// Stays at the enum default until a button sets it, so closing the window any other way
    /// returns the default value.
    /// </summary>
    public TierGateResult Result { get; private set; }

    public TierGateDialog()
        => InitializeComponent();

    /// <summary>
    /// Must chain to this() so InitializeComponent creates ReasonText before it is assigned.
    /// </summary>
    public TierGateDialog(string reason) : this()
        => ReasonText.Text = reason;

    /// <summary>Show the gate modally over <paramref name="owner"/>; returns the choice.</summary>
    public static async Task<TierGateResult> ShowAsync(Window owner, string reason)
    {
        var dlg = new TierGateDialog(reason) { Topmost = true };
        await dlg.ShowDialog(owner);
        return dlg.Result;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Result = TierGateResult.Closed;
        Close();
    }

    private void OnSwitchModelClick(object? sender, RoutedEventArgs e)
    {
        Result = TierGateResult.SwitchModel;
        Close();
    }

    private void OnUpgradeClick(object? sender, RoutedEventArgs e)
    {
        Result = TierGateResult.Upgrade;
        // UseShellExecute is required on .NET Core for a URL to open in the default browser;
        // without it Start fails. If Start throws, Close is never reached.
        Process.Start(new ProcessStartInfo("https://shop.example/pricing") { UseShellExecute = true });
        Close();
    }
}
