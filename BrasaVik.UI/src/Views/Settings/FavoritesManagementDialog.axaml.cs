using Avalonia.Controls;
using Avalonia.Input;
using BrasaVik.UI.ViewModels.Settings;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// Modal dialog that hosts the voice-favorites list + add-app flow.
/// </summary>
public partial class FavoritesManagementDialog : Window
{
    public FavoritesManagementDialog()
    {
        InitializeComponent();
        SetupTitleBar();
    }

    /// <summary>
    /// In-app title bar: the top area drags the window. On macOS the custom
    /// Close button is hidden; elsewhere the OS title bar is dropped.
    /// </summary>
    private void SetupTitleBar()
    {
        var titleBar = this.FindControl<Border>("TitleBarArea");
        if (titleBar == null) return;

        titleBar.PointerPressed += (_, e) =>
        {
            // Only the left button starts a drag; other buttons on the title bar are ignored.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // macOS keeps its own traffic-light buttons, so the custom Close button would
            // duplicate them.
            var closeButton = this.FindControl<Button>("CloseButton");
            if (closeButton != null) closeButton.IsVisible = false;
        }
        else
        {
            // Paired with ExtendClientAreaToDecorationsHint, BorderOnly drops the system caption
            // buttons, leaving the in-app Close button as the exit.
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    /// <summary>
    /// Convenience for callers: opens the dialog as a modal child of
    /// the supplied owner window and shows it. Returns when closed.
    /// </summary>
    public static async Task ShowAsync(Window owner, VoiceFavoritesViewModel vm)
    {
        var dialog = new FavoritesManagementDialog { DataContext = vm };
        // The view model must target this dialog while it is open, so anything it opens parents to
        // the modal rather than the window behind it.
        vm.OwnerWindow = dialog;
        await dialog.ShowDialog(owner);
        // Point the VM back at the original owner once the dialog is closed.
        vm.OwnerWindow = owner;
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private async void OnBrowseIdentifierClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not VoiceFavoritesViewModel vm) return;
        var openOptions = new FilePickerOpenOptions { Title = "Select application", AllowMultiple = false };
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            openOptions.FileTypeFilter = new[] { new FilePickerFileType("Applications") { Patterns = new[] { "*.exe", "*.lnk" } }, FilePickerFileTypes.All };
        }

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(openOptions);
            // TryGetLocalPath can return null for non-local storage items; that case is treated
            // like a cancelled pick.
            var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (string.IsNullOrEmpty(path)) return;

            vm.ManualAppIdentifier = path;
            // A name the user already typed is kept; only an empty one is filled from the file
            // name, e.g. "C:\Tools\app.exe" gives "app".
            if (string.IsNullOrWhiteSpace(vm.ManualAppName))
            {
                vm.ManualAppName = System.IO.Path.GetFileNameWithoutExtension(path);
            }
        }
        catch
        {
        }
    }
}
