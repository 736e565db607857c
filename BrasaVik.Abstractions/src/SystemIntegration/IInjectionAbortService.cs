/*
 * Tracks an injection through a token from Begin that End releases; TryAbort reports whether it
 * succeeded.
 */
using System.Threading;

namespace BrasaVik.Abstractions.SystemIntegration;

public interface IInjectionAbortService
{
    CancellationToken Begin();
    void End(CancellationToken token);
    bool TryAbort();
    bool IsInjecting { get; }
}
