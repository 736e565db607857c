/*
 * Runs a six-step onboarding flow in a window and exposes its outcome as a task. The view model's
 * StepIndex decides which step control is visible. Its Completed event resolves the task with true
 * and its Skipped event with false, each then closing the window.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using BrasaVik.UI.ViewModels.Onboarding;

namespace BrasaVik.UI.Views.Onboarding;

public partial class OnboardingWindow : Window
{
    private Control[] _steps = [];
    private OnboardingViewModel? _vm;
    private readonly TaskCompletionSource<bool> _resultTcs = new();

    public OnboardingWindow()
    {
        InitializeComponent();
    }

    public OnboardingWindow(OnboardingViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;

        // Array position must match StepIndex, since visibility compares each index to it.
        _steps = [
            WelcomeStepControl,
            IndustryStepControl,
            MicPermissionStepControl,
            SelectedTextPermissionStepControl,
            ModelPickerStepControl,
            ReadyStepControl
        ];

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.StepIndex)) UpdateStepVisibility();
        };

        vm.Completed += (_, _) =>
        {
            _resultTcs.TrySetResult(true);
            Close();
        };

        vm.Skipped += (_, _) =>
        {
            _resultTcs.TrySetResult(false);
            Close();
        };

        // Closing the window any other way yields false, and after Completed or Skipped this
        // TrySetResult does nothing.
        Closed += (_, _) => _resultTcs.TrySetResult(false);

        UpdateStepVisibility();
    }

    public Task<bool> ShowAndWaitAsync()
    {
        Show();
        return _resultTcs.Task;
    }

    private void UpdateStepVisibility()
    {
        // The parameterless constructor leaves both unset, so nothing changes then.
        if (_vm is null || _steps.Length == 0) return;
        var idx = _vm.StepIndex;
        for (var i = 0; i < _steps.Length; i++)
            _steps[i].IsVisible = i == idx;
        SkipButton.IsVisible = idx > 0;
        BackButton.IsVisible = idx > 0;
        // Index 5 is ReadyStepControl, the last step.
        NextButton.Content = idx == 5
            ? "Start using BrasaVik ✓"
            : "Continue ▸";
    }
}
