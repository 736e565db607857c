using Avalonia.Controls;
using Avalonia.Input.Platform;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class AccountSettingsView : UserControl
{
    public AccountSettingsView()
    {
        InitializeComponent();
        // The Copy buttons go through the window's clipboard.
        DataContextChanged += (_, _) =>
        {
            // Assigned again on each DataContext change so every new view model gets the delegate.
            // With no top level, nothing is copied.
            if (DataContext is AccountSettingsViewModel vm)
                vm.CopyToClipboard = async text =>
                {
                    if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                        await clipboard.SetTextAsync(text);
                };
        };
    }
}
