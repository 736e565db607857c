/*
 * Keeps an observable list of at most four toasts for the view to bind to. A toast leaves when its
 * timer fires, when its own dismiss callback runs, or when a newer toast pushes it out as the
 * oldest. Calls from other threads are re-posted to the UI thread, so the collection and the
 * timers are touched only there.
 */
using Avalonia.Threading;
using BrasaVik.UI.ViewModels.Notifications;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace BrasaVik.UI.Services;

// Shows transient toast notifications on the UI thread.
public sealed class ToastService : IToastService
{
    private readonly ILogger<ToastService>? _logger;
    // One auto-dismiss timer per visible toast.
    private readonly System.Collections.Generic.Dictionary<ToastViewModel, DispatcherTimer> _timers = new();

    public ObservableCollection<ToastViewModel> Toasts { get; } = new();

    private const int MaxVisible = 4;
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(3.5);

    public ToastService(ILogger<ToastService>? logger = null)
    {
        _logger = logger;
    }

    public void ShowSuccess(string message) => Show(message, ToastSeverity.Success);
    public void ShowError(string message) => Show(message, ToastSeverity.Error);
    public void ShowInfo(string message) => Show(message, ToastSeverity.Info);
    public void ShowWarning(string message) => Show(message, ToastSeverity.Warning);

    public void Show(string message, ToastSeverity severity = ToastSeverity.Info, TimeSpan? duration = null)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-enters Show on the UI thread with the same arguments, so the add and the timer
            // creation below always run there.
            Dispatcher.UIThread.Post(() => Show(message, severity, duration));
            return;
        }

        // Declared before construction so the dismiss lambda can capture the variable; it is
        // assigned before anything can call that lambda.
        ToastViewModel toast = null!;
        toast = new ToastViewModel(message, severity, () => Dismiss(toast));

        Toasts.Add(toast);
        _logger?.LogDebug("Toast shown ({Severity}): {Message}", severity, message);

        // Drop the oldest toasts beyond the visible limit
        while (Toasts.Count > MaxVisible)
        {
            // Add appends, so index 0 is the oldest toast; Dismiss also stops its timer.
            Dismiss(Toasts[0]);
        }

        var timer = new DispatcherTimer { Interval = duration ?? DefaultDuration };
        timer.Tick += (_, _) => Dismiss(toast);
        _timers[toast] = timer;
        timer.Start();
    }

    private void Dismiss(ToastViewModel toast)
    {
        // Safe to call twice, e.g. a timer tick after a manual dismiss: the second call finds no
        // timer and removes nothing.
        if (_timers.Remove(toast, out var timer))
            timer.Stop();

        Toasts.Remove(toast);
    }
}
