namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>The LAN sync host that paired devices connect to.</summary>
public interface IIntranetSyncServer
{
    bool IsRunning { get; }
    int Port { get; }
    event EventHandler<IntranetSyncEventArgs>? SyncActivityOccurred;

    Task StartAsync();
    Task StopAsync();

    /// <summary>Tells connected clients that an entity changed here.</summary>
    Task PushChangeToClientsAsync(string entityType, string entityId, string operation, string? payloadJson = null);
}
