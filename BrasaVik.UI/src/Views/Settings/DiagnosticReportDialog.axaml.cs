/*
 * Shows the diagnostic report window modally. ShowAsync builds the view model, points its close
 * and clipboard callbacks at this window, and awaits the dialog. The view model starts its checks
 * once the window opens and is told when it closes.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BrasaVik.Core.Diagnostics;
using BrasaVik.Core.ViewModels;
using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.UI.Views.Settings;

public partial class DiagnosticReportDialog : Window
{
    public DiagnosticReportDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Flips the view model's expanded flag, and does nothing when the DataContext is not a
    /// DiagnosticReportDialogViewModel.
    /// </summary>
    private void OnToggleWhatsIncluded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DiagnosticReportDialogViewModel vm)
            vm.IsWhatsIncludedExpanded = !vm.IsWhatsIncludedExpanded;
    }

    /// <summary>
    /// 診断レポートダイアログをモーダル表示する。
    /// チェック・収集・送信は VM が担うので、ここは閉じる処理と
    /// クリップボードの差し込みだけを行う。
    /// </summary>
    public static async Task ShowAsync(
        Window owner,
        IDiagnosticReportCollector collector,
        IDiagnosticReportSender sender,
        IDictationDiagnosticRunner? runner,
        bool wakeWordEnabled)
    {
        var vm = new DiagnosticReportDialogViewModel(collector, sender, runner, wakeWordEnabled);
        var dialog = new DiagnosticReportDialog { DataContext = vm };

        vm.RequestClose = () => dialog.Close();
        vm.CopyToClipboard = async text =>
        {
            // With no top level or clipboard available, the copy is silently skipped.
            var clipboard = TopLevel.GetTopLevel(dialog)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(text);
        };
        // 閉じたら VM に通知
        dialog.Closed += (_, _) => vm.OnDialogClosed();
        // 表示後にチェック開始
        dialog.Opened += (_, _) => vm.StartCommand.Execute(null);

        // Completes once the dialog is closed.
        await dialog.ShowDialog(owner);
    }
}
