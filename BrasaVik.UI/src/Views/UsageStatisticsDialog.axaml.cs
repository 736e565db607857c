using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Statistics;
using BrasaVik.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views;

/// <summary>
/// "My usage" dialog: total words typed with BrasaVik plus dictation statistics,
/// optionally limited to a user-picked date range. Shown modally over its owner.
/// </summary>
public partial class UsageStatisticsDialog : Window
{
    public UsageStatisticsDialog()
    {
        InitializeComponent();
        SetupTitleBar();
    }

    /// <summary>Custom tall title bar: drag region + Windows close button.</summary>
    private void SetupTitleBar()
    {
        // Returns early when the named title bar element is absent, leaving no drag region.
        if (TitleBarArea is not { } titleBar)
            return;

        titleBar.PointerPressed += (_, e) =>
        {
            // Only a left press starts a move, so right-clicks on the title bar don't drag the
            // window.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        // macOS keeps its native traffic-light buttons over the extended client area, so the
        // custom close button is hidden there; elsewhere only the border is kept and this title
        // bar replaces the system one.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (CloseButton is { } closeButton) closeButton.IsVisible = false;
        }
        else
        {
            WindowDecorations = WindowDecorations.BorderOnly;
        }
    }

    /// <summary>Shows the dialog with fresh totals each time it's opened.</summary>
    public static async Task ShowAsync(Window? owner, IUsageStatisticsService statsService)
    {
        var localization = App.Services.GetRequiredService<ILocalizationService>();
        // A new view model per open gives fresh totals each time.
        var viewModel = new UsageStatisticsDialogViewModel(statsService, localization);
        var dialog = new UsageStatisticsDialog { DataContext = viewModel };
        // Completes only when the dialog closes; without an owner it opens as a standalone window.
        if (owner is null)
        {
            var closed = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            await closed.Task;
        }
        else
        {
            await dialog.ShowDialog(owner);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
