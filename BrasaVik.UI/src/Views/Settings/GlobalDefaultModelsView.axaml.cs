using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// "全局默认模型" sub-page code-behind.
/// <para>
/// Wires each slot's <c>ModelSelector.DownloadRequested</c> event to the VM's
/// <c>HandleAsrDownloadAsync</c> / <c>HandleTextDownloadAsync</c> handlers.
/// When no VM is attached, the download request is completed with <c>false</c>.
/// </para>
/// <para>
/// Wiring lives in <see cref="OnLoaded"/> and is undone in <see cref="OnUnloaded"/>.
/// </para>
/// </summary>
public partial class GlobalDefaultModelsView : UserControl
{
    public GlobalDefaultModelsView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        AsrModelSelector.DownloadRequested += OnAsrDownloadRequested;
        TextModelSelector.DownloadRequested += OnTextDownloadRequested;
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Unhooking on unload keeps a reattached view from subscribing twice, which would send
        // each download request to the view model twice.
        AsrModelSelector.DownloadRequested -= OnAsrDownloadRequested;
        TextModelSelector.DownloadRequested -= OnTextDownloadRequested;
        base.OnUnloaded(e);
    }

    /// <summary>
    /// async void because it is an event handler; the selector learns the outcome only through
    /// e.Completion, not from this method's return.
    /// </summary>
    private async void OnAsrDownloadRequested(object? sender, ModelDownloadEventArgs e)
    {
        // DataContext is read per request, so a view model swapped after loading is still the one
        // that handles it.
        if (DataContext is GlobalDefaultModelsViewModel vm)
        {
            await vm.HandleAsrDownloadAsync(e);
        }
        else
        {
            // Without a view model nobody else completes the request, so it is resolved with false
            // here to keep the selector's awaiting caller from hanging.
            e.Completion.TrySetResult(false);
        }
    }

    private async void OnTextDownloadRequested(object? sender, ModelDownloadEventArgs e)
    {
        if (DataContext is GlobalDefaultModelsViewModel vm)
        {
            await vm.HandleTextDownloadAsync(e);
        }
        else
        {
            e.Completion.TrySetResult(false);
        }
    }
}
