namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>Assembles a point-in-time diagnostic report.</summary>
public interface IDiagnosticReportCollector
{
    Task<DiagnosticReportPayload> CollectAsync(CancellationToken ct = default);
}
