namespace BrasaVik.Core.Services;

/// <summary>
/// Abstraction for the real-time sync channel (SignalR or a test implementation).
/// </summary>
public interface ISyncRealtimeChannel
{
    /// <summary>
    /// Raised for each change notice received from the platform.
    /// </summary>
    event EventHandler<SyncChangedNotification>? Changed;
    event EventHandler<bool>? ConnectionStateChanged;
    bool IsConnected { get; }

    /// <summary>
    /// Connects the channel; IsConnected and ConnectionStateChanged report the link.
    /// </summary>
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
}
