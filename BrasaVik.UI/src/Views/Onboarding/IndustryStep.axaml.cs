/*
 * Code-behind for an onboarding step: clicking an industry card selects it through the view model,
 * and choosing "other" shows a custom industry box instead of advancing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrasaVik.UI.ViewModels.Onboarding;

namespace BrasaVik.UI.Views.Onboarding;

public partial class IndustryStep : UserControl
{
    public IndustryStep()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The box starts hidden on each data context change and is shown only when
        // SelectedIndustry later becomes "other".
        CustomIndustryBox.IsVisible = false;
        if (DataContext is OnboardingViewModel vm)
        {
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(OnboardingViewModel.SelectedIndustry))
                    CustomIndustryBox.IsVisible = vm.SelectedIndustry == "other";
            };
        }
    }

    private void OnIndustryCardClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string code && DataContext is OnboardingViewModel vm)
        {
            vm.SelectIndustryCommand.Execute(code);
            // Choosing "other" stays on this step so the custom box can be filled in.
            if (code != "other")
                vm.GoNextCommand.Execute(null);
        }
    }
}
