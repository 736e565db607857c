/*
 * Shows a recovery key in a window, lets the user copy it to the clipboard, and reports whether
 * they pressed confirm. ShowAsync builds the dialog, waits until it closes, either modally or as a
 * plain window, then reads IsConfirmed. Only ConfirmButton_Click sets that flag, so Cancel, Escape
 * or closing the window returns false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BrasaVik.Abstractions.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views.Settings;

public partial class RecoveryKeyDialog : Window
{
    /// <summary>Whether the user confirmed they stored the key.</summary>
    public bool IsConfirmed { get; private set; }

    public RecoveryKeyDialog() => InitializeComponent();

    public RecoveryKeyDialog(string recoveryKey) : this()
    {
        KeyText.Text = recoveryKey;
        var loc = App.Services?.GetService<ILocalizationService>();
        // If no localization service is registered, the title set in markup is kept.
        if (loc is not null) Title = loc.GetString("settings.account.privateSync.keyDialog.title");
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        NativeWindowCorners.Apply(this);
    }

    public static async Task<bool> ShowAsync(Window? owner, string recoveryKey)
    {
        var dialog = new RecoveryKeyDialog(recoveryKey);
        if (owner is null)
        {
            // Without an owner the window is shown non-modally, and the Closed event completes
            // this task so the method still waits until it closes.
            var closed = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            await closed.Task;
        }
        else
        {
            await dialog.ShowDialog(owner);
        }
        return dialog.IsConfirmed;
    }

    private async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        // With no top level or clipboard, copying does nothing and the label stays hidden.
        if (clipboard is null) return;
        await clipboard.SetTextAsync(KeyText.Text ?? string.Empty);
        CopiedLabel.IsVisible = true;
    }

    private void ConfirmButton_Click(object? sender, RoutedEventArgs e)
    {
        IsConfirmed = true;
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
