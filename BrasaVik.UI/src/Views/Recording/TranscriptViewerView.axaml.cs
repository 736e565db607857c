/*
 * Code-behind for a transcript viewer that copies the view model's plain text to the clipboard or
 * saves an export in a format chosen by the clicked button. Both handlers read the view model from
 * DataContext and do nothing for any other type.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BrasaVik.Core.ViewModels.Recording;

namespace BrasaVik.UI.Views.Recording;

public partial class TranscriptViewerView : UserControl
{
    public TranscriptViewerView()
    {
        InitializeComponent();
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TranscriptViewerViewModel vm)
        {
            return;
        }

        // The clipboard belongs to the hosting top-level window, so copying is skipped while the
        // control is detached.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(vm.BuildPlainTextForCopy());
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TranscriptViewerViewModel vm ||
            sender is not Control c ||
            c.Tag is not string tag)
        {
            return;
        }

        // The Tag must exactly name a TranscriptExportFormat member; otherwise the click does
        // nothing.
        if (!Enum.TryParse<TranscriptExportFormat>(tag, out var format))
        {
            return;
        }

        var (content, suggested) = vm.BuildExport(format);

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = suggested
        });

        // Null means the user cancelled the picker.
        if (file is null)
        {
            return;
        }

        await using var stream = await file.OpenWriteAsync();
        // Disposed before the stream, so buffered text is flushed before the stream closes.
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(content);
    }
}
