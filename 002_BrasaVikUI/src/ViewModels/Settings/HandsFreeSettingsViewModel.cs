namespace BrasaVik.UI.ViewModels.Settings;

public partial class HandsFreeSettingsViewModel : ViewModelBase
{
}
