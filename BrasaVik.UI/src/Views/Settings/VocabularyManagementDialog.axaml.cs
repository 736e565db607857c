/*
 * Shows a modal dialog bound to the caller's view model, with a custom title bar that drags the
 * window and adjusts the close button and decorations per operating system.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class VocabularyManagementDialog : Window
{
    public VocabularyManagementDialog()
    {
        InitializeComponent();
        // Runs after InitializeComponent because the named controls it looks up exist only once
        // the markup is loaded.
        SetupTitleBar();
    }

    private void SetupTitleBar()
    {
        var titleBarArea = this.FindControl<Border>("TitleBarArea");
        // Without this border the drag handler and the platform-specific changes below are all
        // skipped.
        if (titleBarArea == null) return;

        titleBarArea.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        // On macOS the custom close button is hidden; elsewhere the system decorations shrink to a
        // border only.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            var closeButton = this.FindControl<Button>("CloseButton");
            if (closeButton != null) closeButton.IsVisible = false;
        }
        else
        {
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    public static async Task ShowAsync(Window owner, CustomVocabularyViewModel vm)
    {
        var dialog = new VocabularyManagementDialog
        {
            DataContext = vm
        };

        // The task completes only when the dialog is closed.
        await dialog.ShowDialog(owner);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
