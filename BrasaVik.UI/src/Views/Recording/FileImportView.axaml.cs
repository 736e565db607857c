using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BrasaVik.Core.ViewModels.Recording;

namespace BrasaVik.UI.Views.Recording;

/// <summary>File-import form: pick a file and options, then transcribe it.</summary>
public partial class FileImportView : UserControl
{
    public FileImportView() => InitializeComponent();

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FileImportViewModel vm || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        // Extensions are turned into glob patterns, so both "mp3" and ".mp3" become "*.mp3".
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Audio / video") { Patterns = vm.SupportedExtensions.Select(x => "*" + (x.StartsWith('.') ? x : "." + x)).ToList() }],
        });
        // A cancelled picker, or a file with no local path, leaves the selection unchanged.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path) vm.SetSelectedFile(path);
    }
}
