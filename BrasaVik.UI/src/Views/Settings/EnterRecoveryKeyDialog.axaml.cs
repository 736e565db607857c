/*
 * Collects a recovery key from the user and passes it to an unlock delegate supplied by the
 * caller. As the user types, the key's format is checked, and the Unlock button is enabled only
 * while the key is well formed. Each attempt stores its outcome in Result. A Success closes the
 * window; any other outcome shows a localized message. ShowAsync opens the window and waits for it
 * to close before returning Result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Services;
using BrasaVik.Core.ViewModels;

namespace BrasaVik.UI.Views.Settings;

public partial class EnterRecoveryKeyDialog : Window
{
    /// <summary>
    /// Set only by the delegate constructor; with the parameterless constructor it stays null, and
    /// clicking Unlock does nothing.
    /// </summary>
    private Func<string, Task<UnlockResult>>? _unlock;
    private ILocalizationService? _loc;

    /// <summary>The outcome of the last unlock attempt; null if none was made.</summary>
    public UnlockResult? Result { get; private set; }

    public EnterRecoveryKeyDialog() => InitializeComponent();

    public EnterRecoveryKeyDialog(Func<string, Task<UnlockResult>> unlock) : this()
    {
        _unlock = unlock;
        // If no localization service resolves, the default title remains and the unlock click
        // returns early, so no attempt is ever made.
        _loc = App.Services?.GetService<ILocalizationService>();
        if (_loc != null)
            Title = _loc.GetString("settings.account.privateSync.enterDialog.title");
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        NativeWindowCorners.Apply(this);
        KeyInput.Focus();
    }

    /// <summary>Shows the dialog centered on the owner (modal), or as a standalone window without an owner, and returns the result (null if no attempt was made).</summary>
    public static async Task<UnlockResult?> ShowAsync(Window? owner, Func<string, Task<UnlockResult>> unlock)
    {
        var dialog = new EnterRecoveryKeyDialog(unlock);
        if (owner != null)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            // Without an owner, Show returns at once, so waiting relies on the Closed event
            // completing this source.
            var closed = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            await closed.Task;
        }
        return dialog.Result;
    }

    private void KeyInput_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Empty or whitespace-only text disables the button without showing the malformed message.
        bool valid = RecoveryKey.TryNormalize(KeyInput.Text, out _);
        UnlockButton.IsEnabled = valid;
        bool hasText = !string.IsNullOrWhiteSpace(KeyInput.Text);
        if (!valid && hasText && _loc != null)
            ShowError(_loc.GetString("settings.account.privateSync.unlock.malformed"));
        else
            MessageText.IsVisible = false;
    }

    private async void UnlockButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_unlock == null || _loc == null) return;
        // Disabling the button during the await also makes Enter in OnKeyDown do nothing, so
        // attempts cannot overlap.
        UnlockButton.IsEnabled = false;
        KeyInput.IsEnabled = false;
        try
        {
            UnlockResult result = await _unlock(KeyInput.Text ?? string.Empty);
            Result = result;
            if (result == UnlockResult.Success)
            {
                Close();
                return;
            }
            ShowError(PrivateSyncMessages.ForUnlockResult(result, _loc));
            KeyInput.IsEnabled = true;
            // A non-retryable result keeps the button disabled until edited text passes validation
            // again.
            UnlockButton.IsEnabled = PrivateSyncMessages.IsRetryable(result);
        }
        catch (Exception)
        {
            // Any exception from the delegate is reported as Unavailable, and the button stays
            // enabled so the user can retry.
            Result = UnlockResult.Unavailable;
            ShowError(PrivateSyncMessages.ForUnlockResult(UnlockResult.Unavailable, _loc));
            KeyInput.IsEnabled = true;
            UnlockButton.IsEnabled = true;
        }
    }

    private void ShowError(string text)
    {
        MessageText.Text = text;
        // If the theme has no brush named Red, the previous foreground is kept.
        if (this.TryFindResource("Red", ActualThemeVariant, out var red) && red is Avalonia.Media.IBrush brush)
            MessageText.Foreground = brush;
        MessageText.IsVisible = true;
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            return;
        }
        if (e.Key == Key.Enter && UnlockButton.IsEnabled)
            UnlockButton_Click(sender, e);
    }
}
