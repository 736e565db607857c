using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using BrasaVik.Abstractions.Localization;
using BrasaVik.UI.Controls.AppPicker;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using System.Threading.Tasks;

namespace BrasaVik.UI.Views;

public partial class WorkspaceWizardDialog : Window
{
    private void InitializeComponent() => BuildLayout();

    private AppPickerControl AppPickerView => this.FindControl<AppPickerControl>("AppPickerView")!;

    /// <summary>
    /// Stays null unless CloseRequested fires, so Escape, the cancel path or the title bar close
    /// all return null.
    /// </summary>
    private WorkspaceWizardResult? _result;

    public WorkspaceWizardDialog()
    {
        InitializeComponent();
        SetupTitleBar();
    }

    private void SetupTitleBar()
    {
        var titleBar = this.FindControl<Border>("TitleBarArea");
        if (titleBar == null) return;
        titleBar.PointerPressed += OnTitleBarPointerPressed;
        // On macOS the system title bar stays and the custom close button is hidden; elsewhere the
        // native chrome is reduced to a border so the custom title bar stands in.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.OSX))
        {
            var closeBtn = this.FindControl<Button>("CloseButton");
            if (closeBtn != null) closeBtn.IsVisible = false;
        }
        else
        {
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag; other buttons fall through.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        BeginMoveDrag(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Marked handled before the base call so Escape is not processed further.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Shows the workspace wizard and returns the result. The picker list
    /// defaults to running + installed apps; advanced users can switch to
    /// the custom scope via the dialog's own UI.
    /// </summary>
    public static async Task<WorkspaceWizardResult?> ShowAsync(
        Window owner,
        ILocalizationService loc,
        IInstalledAppService appService)
    {
        var vm = new WorkspaceWizardViewModel(loc);
        var picker = new AppPickerViewModel(appService)
        {
            ShowAutoDetectToggle = false,
            ShowManualEntry = false,
            UseInternalScroll = true,
            ShowMoreAppsButton = false
        };
        var unbindTags = AppPickerTagSync.Bind(picker, vm.AppTags);

        var dialog = new WorkspaceWizardDialog { DataContext = vm };
        dialog.AppPickerView.DataContext = picker;
        // Stores the result before closing, because ShowAsync reads _result only after ShowDialog
        // completes.
        vm.CloseRequested += result => { dialog._result = result; dialog.Close(); };
        vm.CancelRequested += () => dialog.Close();

        // Default to running + installed lists. The wizard is for users
        // who want a turnkey grouping experience; the custom scope opens
        // via the secondary CTA when they want fine control.
        _ = picker.LoadRunningThenInstalledAsync();

        // Awaits until the window closes; only then are the tag binding, view model and data
        // context torn down, so nothing is released while the dialog is still in use.
        await dialog.ShowDialog(owner);
        unbindTags();
        vm.Cleanup();
        dialog.DataContext = null;
        return dialog._result;
    }
}
