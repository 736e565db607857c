/*
 * A modal window for editing command templates. The constructor sets up a custom title bar.
 * ShowAsync binds the view model and gives it confirm and close callbacks tied to this window,
 * then waits until the window closes.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class CommandTemplatesDialog : Window
{
    public CommandTemplatesDialog()
    {
        InitializeComponent();
        SetupTitleBar();
    }

    private void SetupTitleBar()
    {
        var titleBar = this.FindControl<Border>("TitleBarArea");
        if (titleBar is null)
            return;

        // A left-button press on the title area starts a window drag, so the window can be moved
        // by its custom header.
        titleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        // On macOS the custom close button is hidden. On other platforms, native decorations
        // shrink to a border only.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var closeButton = this.FindControl<Button>("CloseButton");
            if (closeButton is not null)
                closeButton.IsVisible = false;
        }
        else
        {
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    public static async Task ShowAsync(Window owner, CommandTemplatesViewModel vm)
    {
        var dialog = new CommandTemplatesDialog { DataContext = vm };

        // Confirmations are owned by this dialog, so they open above it rather than above the
        // owner.
        vm.ConfirmAction = (title, message, confirmText, isDestructive) =>
            ConfirmationDialog.ShowAsync(dialog, title, message, confirmText, isDestructive);
        vm.CloseAction = () => dialog.Close();

        // Completes only after the dialog closes, whether by close button, Escape or CloseAction.
        await dialog.ShowDialog(owner);
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}
