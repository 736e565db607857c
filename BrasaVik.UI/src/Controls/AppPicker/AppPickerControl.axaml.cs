/*
 * Code-behind for an Avalonia user control: when attached to the visual tree it asks its picker
 * view model to load apps, and it passes pointer presses on an item to that view model's
 * selection.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace BrasaVik.UI.Controls.AppPicker;

public partial class AppPickerControl : UserControl
{
    public AppPickerControl()
    {
        InitializeComponent();
    }

    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Loading runs on every attach, but only if the DataContext is already set by then.
        if (DataContext is AppPickerViewModel vm)
        {
            await vm.LoadAppsAsync();
        }
    }

    private void OnAppItemClicked(object? sender, PointerPressedEventArgs e)
    {
        // A press selects nothing unless the pressed control's DataContext is an item and this
        // control's DataContext is the picker view model.
        if (sender is Control control && control.DataContext is AppItemViewModel item)
        {
            if (DataContext is AppPickerViewModel vm)
            {
                vm.SelectApp(item);
            }
        }
    }
}
