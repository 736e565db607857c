using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Services;

/// <summary>
/// The realtime channel used when none is wired in — chiefly the unit-test
/// <see cref="SyncRuntimeOrchestrator"/> graph, which has no platform API key and
/// no server to connect to.
/// <para>
/// It reports disconnected forever, so the orchestrator trusts the default
/// polling cadence and behaviour is exactly what it was before the channel
/// existed.
/// </para>
/// </summary>
internal sealed class NullSyncRealtimeChannel : ISyncRealtimeChannel
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static NullSyncRealtimeChannel Instance { get; } = new();

    private NullSyncRealtimeChannel()
    {
    }

    /// <summary>
    /// Always false, so the orchestrator never shortens its poll interval because of this channel.
    /// </summary>
    public bool IsConnected => false;

#pragma warning disable CS0067 // A null object never raises the event.
    public event EventHandler<SyncChangedNotification>? Changed
    {
        // Handlers are dropped, so subscribing keeps no reference to the subscriber.
        add { }
        remove { }
    }

    public event EventHandler<bool>? ConnectionStateChanged
    {
        add { }
        remove { }
    }
#pragma warning restore CS0067

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;
}
