/*
 * Sends a diagnostic report payload asynchronously, with cancellation, and returns its send
 * result.
 */
using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.Core.Diagnostics;

public interface IDiagnosticReportSender
{
    Task<DiagnosticSendResult> SendAsync(DiagnosticReportPayload payload, CancellationToken ct = default);
}
