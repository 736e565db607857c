/*
 * Holds a command result's markdown for display and copies it to the clipboard on request,
 * flagging the copy; setting a new result resets that flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.UI.ViewModels;

/// <summary>
/// VM for a command result shown as markdown, with a command to copy it.
/// </summary>
public partial class CommandResultViewModel : ObservableObject
{
    private readonly IClipboardService _clipboard;

    [ObservableProperty]
    private string _markdown = string.Empty;

    [ObservableProperty]
    private bool _isCopied;

    public CommandResultViewModel(IClipboardService clipboard)
    {
        _clipboard = clipboard;
    }

    public void SetResult(string text)
    {
        // A null result becomes an empty string, so Markdown is never null.
        Markdown = text ?? string.Empty;
        IsCopied = false;
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        // Without a clipboard service, copying does nothing and IsCopied stays false.
        if (_clipboard is null) return;
        await _clipboard.SetTextAsync(Markdown, false);
        IsCopied = true;
    }
}
