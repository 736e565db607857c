using BrasaVik.Abstractions.IntranetSync;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.IntranetSync;

/// <summary>Advertises the intranet sync server as <c>_brasavik._tcp</c> over mDNS/DNS-SD.</summary>
public sealed class MdnsServicePublisher : IServiceDiscoveryPublisher, IDisposable
{
    private const string ServiceType = "_brasavik._tcp";
    private readonly ILogger<MdnsServicePublisher> _logger;
    private ServiceDiscovery? _discovery;

    public MdnsServicePublisher(ILogger<MdnsServicePublisher> logger) => _logger = logger;

    public async Task StartAsync(int port, string instanceName)
    {
        // Stopping first means a second Start replaces the previous advertisement instead of
        // leaving two running.
        await StopAsync();
        // The port must lie in 0–65535. The ushort cast keeps only the low 16 bits of anything
        // larger.
        var profile = new ServiceProfile(instanceName, ServiceType, (ushort)port);
        _discovery = new ServiceDiscovery();
        _discovery.Advertise(profile);
        // Announce pushes the records out right away, so browsers see the service without sending
        // a query first.
        _discovery.Announce(profile);
        _logger.LogInformation("Advertising {Instance}.{Service} on port {Port}", instanceName, ServiceType, port);
    }

    public Task StopAsync()
    {
        if (_discovery is { } discovery)
        {
            // The field is cleared before teardown, so a repeated Stop or a later Dispose does
            // nothing.
            _discovery = null;
            // Unadvertise sends goodbye records so browsers drop the instance at once.
            discovery.Unadvertise();
            discovery.Dispose();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// StopAsync finishes synchronously, so the discarded task is already complete.
    /// </summary>
    public void Dispose() => StopAsync();
}
