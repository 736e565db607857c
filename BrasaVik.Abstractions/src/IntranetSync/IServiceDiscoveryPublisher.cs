namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>Advertises the intranet sync server on the local network (mDNS/DNS-SD).</summary>
public interface IServiceDiscoveryPublisher
{
    Task StartAsync(int port, string instanceName);
    Task StopAsync();
}
