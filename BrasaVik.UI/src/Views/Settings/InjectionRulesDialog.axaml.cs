/*
 * Shows a dialog window for editing injection rules, bound to an InjectionRulesViewModel. The
 * constructor builds the layout, wires a draggable title bar and centers the window on a monitor
 * once it opens. ShowAsync sets the data context and monitor anchor before showing the window, so
 * centering uses them. It also routes the view model's confirmation prompts through this dialog,
 * then waits until the dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BrasaVik.UI.ViewModels.Settings;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BrasaVik.UI.Views.Settings;

public partial class InjectionRulesDialog : Window
{
    private void InitializeComponent() => BuildLayout(null);

    private partial class RuleTemplates
    {
        public static object BuildChevronUpIcon(IServiceProvider _) => Avalonia.Media.StreamGeometry.Parse("M6 15l6-6 6 6");
    }

    public PixelPoint? MonitorAnchor { get; set; }

    public InjectionRulesDialog()
    {
        InitializeComponent();
        SetupTitleBar();
        // Centering runs on Opened rather than in the constructor, so a MonitorAnchor assigned
        // after construction but before showing still takes effect.
        Opened += (_, _) => WindowPositioning.CenterOnActiveMonitor(this, MonitorAnchor);
    }

    private void SetupTitleBar()
    {
        var titleBarArea = this.FindControl<Border>("TitleBarArea");
        if (titleBarArea is null)
            return;

        titleBarArea.PointerPressed += (_, e) =>
        {
            // Only a left-button press starts a window drag, so other buttons on the title bar are
            // left alone.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };

        // On macOS only the close button is hidden. On other platforms the window keeps just a
        // border, and dragging the title bar moves it.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var closeButton = this.FindControl<Button>("CloseButton");
            if (closeButton is not null)
            {
                closeButton.IsVisible = false;
            }
        }
        else
        {
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    public static async Task ShowAsync(Window owner, InjectionRulesViewModel vm)
    {
        var dialog = new InjectionRulesDialog();

        dialog.DataContext = vm;
        dialog.MonitorAnchor = WindowPositioning.CenterOf(owner);

        // Confirmations are owned by this dialog rather than by the owner window, so they open
        // above the rules dialog.
        vm.ConfirmAction = async (title, message, confirmText, isDestructive) =>
        {
            return await ConfirmationDialog.ShowAsync(dialog, title, message, confirmText, isDestructive);
        };

        if (owner != null)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            // With no owner, ShowDialog cannot be used. The task instead completes when Closed
            // fires, which keeps the same awaitable behaviour.
            var tcs = new TaskCompletionSource();
            dialog.Closed += (_, _) => tcs.TrySetResult();
            dialog.Show();
            await tcs.Task;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
