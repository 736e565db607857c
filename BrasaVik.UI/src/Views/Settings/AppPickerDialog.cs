/*
 * Runs a modal window where the user picks apps through an AppPickerViewModel, and returns the
 * chosen apps. ShowAsync builds the window, binds the view model, waits for the window to close,
 * then returns the stored result. Selection count changes refresh a label and enable Add only
 * while something is selected. Add copies the selection and Cancel clears it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BrasaVik.UI.Controls.AppPicker;
using BrasaVik.UI.Localization;

namespace BrasaVik.UI.Views.Settings;

public partial class AppPickerDialog : Window
{
    private AppPickerViewModel? _vm;
    /// <summary>
    /// Starts empty, so closing the window without either button still returns an empty list.
    /// </summary>
    private IReadOnlyList<AppItemViewModel> _result = [];

    public AppPickerDialog()
    {
        InitializeComponent();
        CancelButton.Click += OnCancelClick;
        AddButton.Click += OnAddClick;
    }

    /// <summary>
    /// Shows the dialog as a modal over <paramref name="owner"/> and returns
    /// the apps the user confirmed, or an empty list on cancel.
    /// </summary>
    public static async Task<IReadOnlyList<AppItemViewModel>> ShowAsync(
        Window owner,
        AppPickerViewModel vm)
    {
        var dialog = new AppPickerDialog();
        dialog.SetViewModel(vm);
        await dialog.ShowDialog(owner);
        // Read only after ShowDialog completes, when a click handler has set it or it is still
        // empty.
        return dialog._result;
    }

    private void SetViewModel(AppPickerViewModel vm)
    {
        _vm = vm;
        // Hide the auto-detect toggle.
        _vm.ShowAutoDetectToggle = false;

        AppPicker.DataContext = _vm;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppPickerViewModel.SelectedCount))
                UpdateCountLabel();
        };
        // Initial call covers a view model that already holds selections before any change event
        // fires.
        UpdateCountLabel();
    }

    private void UpdateCountLabel()
    {
        if (_vm is null) return;
        // For example, SelectedCount 3 falls to the default arm and gives "3 apps selected".
        SelectionCountLabel.Text = _vm.SelectedCount switch
        {
            0 => "No apps selected",
            1 => "1 app selected",
            _ => $"{_vm.SelectedCount} apps selected",
        };
        AddButton.IsEnabled = _vm.SelectedCount > 0;
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        // ToList snapshots the selection, so later changes in the view model do not alter the
        // returned list.
        _result = _vm?.SelectedApps.ToList() ?? [];
        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        _result = [];
        Close();
    }
}
