namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>Host OS, hardware and build facts for the diagnostic report.</summary>
public interface ISystemInfoProvider
{
    Task<SystemDiagnostics> CollectAsync(CancellationToken ct = default);
}
