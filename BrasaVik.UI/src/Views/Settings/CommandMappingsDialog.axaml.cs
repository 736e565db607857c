using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.UI.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// Command Mappings configuration surface, shown as a single standalone window instance.
/// </summary>
public partial class CommandMappingsDialog : Window
{
    /// <summary>
    /// One shared cursor instance for every copyable row, created once per process.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// Hand cursor applied to action rows whose content is copyable, signalling that
    /// tapping them will copy their content to the clipboard.
    /// </summary>
    public static readonly Avalonia.Data.Converters.IValueConverter CanCopyToCursor =
        new Avalonia.Data.Converters.FuncValueConverter<bool, Cursor>(canCopy => canCopy ? HandCursor : null);

    /// <summary>
    /// Live singleton instance; reused by <see cref="ShowStandalone"/> while open.
    /// </summary>
    private static CommandMappingsDialog? _openInstance;
    private DispatcherTimer? _toastTimer;

    // Brief flash on the row whose content was just copied.
    private const string CopyFlashClass = "copy-flash";
    /// <summary>
    /// Keep equal to the copy-flash animation Duration in the XAML (0:0:0.25); a shorter timer
    /// would cut the fade off early.
    /// </summary>
    private static readonly TimeSpan RowFlashDuration = TimeSpan.FromMilliseconds(250);
    private DispatcherTimer? _rowFlashTimer;
    private Border? _flashingRow;

    /// <summary>
    /// Optional position captured at spawn time, passed to
    /// <see cref="WindowPositioning.CenterOnActiveMonitor"/> when the dialog opens.
    /// </summary>
    public PixelPoint? MonitorAnchor { get; set; }

    public CommandMappingsDialog()
    {
        InitializeComponent();
        SetupTitleBar();
        GroupsList.ItemTemplate = new FuncDataTemplate<CommandMappingGroupViewModel>((_, _) => BuildGroupCard());
        UngroupedList.ItemTemplate = new FuncDataTemplate<CommandMappingItemViewModel>((_, _) => BuildMappingItem());

        Opened += (_, _) =>
        {
            WindowPositioning.CenterOnActiveMonitor(this, MonitorAnchor);
            FocusSearchBox();
        };
    }

    /// <summary>
    /// Moves keyboard focus to the page-level search field. Deferred one dispatcher pass
    /// via <c>Post</c> so layout can settle before focus is requested.
    /// </summary>
    private void FocusSearchBox()
    {
        // Background priority runs after pending layout and render work, so the search box exists
        // and is measured before focus is requested.
        Dispatcher.UIThread.Post(
            () => SearchBox?.Focus(),
            DispatcherPriority.Background);
    }

    /// <summary>Drag + platform-specific chrome.</summary>
    private void SetupTitleBar()
    {
        if (TitleBarArea is not { } titleBar) return;

        titleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Native close button is used on macOS — hide ours.
            if (this.FindControl<Button>("CloseButton") is { } closeButton)
                closeButton.IsVisible = false;
        }
        else
        {
            // Windows/Linux: paint our own close button, keep only the window border.
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    /// <summary>Shows the singleton; reuses the open window if one already exists.</summary>
    public static void ShowStandalone(Window owner, CommandMappingsViewModel vm, Action? onClosed = null)
    {
        // When a window is already open, the passed vm and onClosed are ignored; only the existing
        // window is restored, activated and refocused.
        if (_openInstance is { } existing)
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            existing.FocusSearchBox();
            return;
        }

        var dialog = new CommandMappingsDialog
        {
            DataContext = vm,
            MonitorAnchor = WindowPositioning.CenterOf(owner) ?? CurrentCursorAnchor(),
        };

        // Bridge confirm / rename / toast actions back to the dialog instance the VM was created for.
        vm.ConfirmAction = (title, message, confirmText, isDestructive) =>
            ConfirmationDialog.ShowAsync(dialog, title, message, confirmText, isDestructive);
        vm.PromptAction = (title, placeholder) => ShowTextPromptAsync(dialog, title, placeholder);
        vm.OpenTemplatesAction = () => OpenTemplatesAsync(dialog, vm);
        vm.ToastAction = dialog.ShowToast;
        vm.PickBundleFileAction = save => PickBundleFileAsync(dialog, save);
        vm.ImportSelectionAction = async (preview, fileName) => await ImportSelectionDialog.ShowAsync(dialog, preview, fileName);

        // The instance is registered before Show so a second ShowStandalone call during opening
        // reuses it instead of creating another window.
        _openInstance = dialog;
        // Closed clears the singleton before invoking onClosed, so a callback that reopens the
        // dialog creates a fresh window rather than reactivating the closing one.
        dialog.Closed += (_, _) =>
        {
            _openInstance = null;
            onClosed?.Invoke();
        };

        dialog.Show();
    }

    /// <summary>
    /// Cursor position as a screen anchor. Used when the owner gives no position.
    /// </summary>
    private static PixelPoint? CurrentCursorAnchor()
    {
        // Returns null when no service provider or cursor provider is available.
        if (App.Services?.GetService<BrasaVik.Abstractions.SystemIntegration.ICursorPositionProvider>()
            is not { } provider)
        {
            return null;
        }
        var (x, y) = provider.GetCursorPosition();
        return new PixelPoint(x, y);
    }

    /// <summary>
    /// Tap on an action row value — copies that row's <c>CopyContent</c> to the clipboard.
    /// </summary>
    private async void OnCopyActionContent(object? sender, TappedEventArgs e)
    {
        // The row item comes from the sender's DataContext; a sender that is not a Control, or one
        // bound to another type, yields null and nothing is copied.
        var rowControl = (sender as Control)?.DataContext as CommandMappingItemViewModel;
        Log.Information(
            "Command content tapped: hasItem={HasItem}, canCopy={CanCopy}",
            rowControl != null,
            rowControl?.CanCopyContent);
        if (rowControl is not { CanCopyContent: true } rowItem) return;

        var textToCopy = rowItem.CopyContent;
        // Empty or null content is skipped silently, with no flash or toast.
        if (string.IsNullOrEmpty(textToCopy)) return;

        if (Clipboard is not { } clipboard)
        {
            Log.Warning("Command content copy: clipboard unavailable on this TopLevel");
            return;
        }

        // A failed clipboard write is only logged; the flash and toast happen only after
        // SetTextAsync succeeds.
        try
        {
            await clipboard.SetTextAsync(textToCopy);
            Log.Information("Copied command content to clipboard ({Len} chars)", textToCopy.Length);
            FlashRow(sender as Control);
            // Falls back to "Copied" when the localization service or its string is unavailable.
            var toast = App.Services?.GetService<BrasaVik.Abstractions.Localization.ILocalizationService>()
                            ?.GetString("settings.commandMappings.copiedToast")
                        ?? "Copied";
            ShowToast(toast);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Command content copy failed");
        }
    }

    /// <summary>
    /// Brief flash on the row the control belongs to, so the user can connect the
    /// "Copied" toast back to the thing they copied.
    /// </summary>
    private void FlashRow(Control? source)
    {
        var row = FindRowBorder(source);
        if (row is null) return;
        // Clear any pending flash first, so a tap during another flash removes the class from the
        // earlier row and stops its timer before the new one starts.
        ClearRowFlash();
        row.Classes.Add(CopyFlashClass);
        _flashingRow = row;
        _rowFlashTimer = new DispatcherTimer { Interval = RowFlashDuration };
        _rowFlashTimer.Tick += (_, _) => ClearRowFlash();
        _rowFlashTimer.Start();
    }

    private void ClearRowFlash()
    {
        _rowFlashTimer?.Stop();
        _rowFlashTimer = null;
        _flashingRow?.Classes.Remove(CopyFlashClass);
        _flashingRow = null;
    }

    private static Border? FindRowBorder(Control? from)
    {
        // Walks up the visual tree from the tapped control to the nearest Border with the cmd-row
        // class; with no such ancestor there is no flash, but the toast still shows.
        for (var v = from as Visual; v != null; v = v.GetVisualParent())
            if (v is Border { Classes: var c } && c.Contains("cmd-row"))
                return v as Border;
        return null;
    }

    /// <summary>
    /// Brief toast at the bottom of the dialog. Reuses one shared <see cref="_toastTimer"/>;
    /// the toast hides itself after 1500 ms. Multiple rapid calls simply reset the timer
    /// rather than stacking toasts.
    /// </summary>
    public void ShowToast(string message)
    {
        // Without the toast Border this is a no-op and no timer is created.
        if (this.FindControl<Border>("CopiedToast") is not { } toast) return;
        if (this.FindControl<TextBlock>("CopiedToastText") is { } toastText)
            toastText.Text = message;

        toast.IsVisible = true;

        // Stop the previous timer so its tick cannot hide a toast shown after it; only the newest
        // call's 1500 ms countdown applies.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _toastTimer.Tick += (_, _) =>
        {
            toast.IsVisible = false;
            // DispatcherTimer repeats until stopped, so it is stopped after the first tick.
            _toastTimer?.Stop();
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// Opens <see cref="CommandTemplatesDialog"/> from the mapping editor with a fresh
    /// <see cref="CommandTemplatesViewModel"/>. No-op when the required services
    /// aren't registered.
    /// </summary>
    /// <param name="owner">Window the picker is shown for.</param>
    /// <param name="parentVm">The mapping VM that hosts the picker — its
    /// <see cref="CommandMappingsViewModel.StartFromTemplate"/> is wired to
    /// <see cref="CommandTemplatesViewModel.EditRequestAction"/>.</param>
    private static async Task OpenTemplatesAsync(Window owner, CommandMappingsViewModel parentVm)
    {
        var services = App.Services;
        // Both services are required; if either is missing the picker silently does not open.
        if (services?.GetService<ICommandTemplateService>() is not { } templateService
            || services.GetService<ICommandMappingService>() is not { } mappingService)
            return;

        var logger = services.GetService<ILogger<CommandTemplatesViewModel>>()
                     ?? NullLogger<CommandTemplatesViewModel>.Instance;
        var vm = new CommandTemplatesViewModel(templateService, mappingService, logger)
        {
            IsProTier = parentVm.IsProTier,
            EditRequestAction = parentVm.StartFromTemplate,
        };
        await CommandTemplatesDialog.ShowAsync(owner, vm);
        await parentVm.LoadAsync();
    }

    /// <summary>The save (export) or open (import) file picker for a voice-command bundle; null when cancelled.</summary>
    private static async Task<string?> PickBundleFileAsync(Window owner, bool save)
    {
        var types = new[] { new FilePickerFileType("Voice command bundle") { Patterns = ["*.json"] }, FilePickerFileTypes.All };
        var file = save
            ? await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                { Title = "Export voice commands", SuggestedFileName = "voice-commands.json", DefaultExtension = "json", FileTypeChoices = types })
            : (await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                { Title = "Import voice commands", FileTypeFilter = types })).FirstOrDefault();
        return file?.TryGetLocalPath();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
