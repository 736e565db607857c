using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BrasaVik.UI.Controls.AppPicker;

public partial class AppPickerItemControl : UserControl
{
    public AppPickerItemControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only a view model already set as DataContext when the row attaches gets its icon loaded;
    /// attachment finishes before the awaited load completes.
    /// </summary>
    protected override async void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Resolve icon once this row is actually realized. Keeps icon extraction off
        // the caller's creation path.
        if (DataContext is AppItemViewModel vm)
        {
            await vm.LoadIconAsync();
        }
    }
}
