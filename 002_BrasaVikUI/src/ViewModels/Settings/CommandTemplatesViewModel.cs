namespace BrasaVik.UI.ViewModels.Settings;

public partial class CommandTemplatesViewModel : ViewModelBase
{
}
