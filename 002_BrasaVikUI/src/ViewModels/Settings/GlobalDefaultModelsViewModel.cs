namespace BrasaVik.UI.ViewModels.Settings;

public partial class GlobalDefaultModelsViewModel : ViewModelBase
{
}
