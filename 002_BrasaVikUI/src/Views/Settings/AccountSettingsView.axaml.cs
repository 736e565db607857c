using Avalonia.Controls;

namespace BrasaVik.UI.Views.Settings;

public partial class AccountSettingsView : UserControl
{
    public AccountSettingsView() => InitializeComponent();
}
