using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Core.Services;

/// <summary>
/// Thread-safe <see cref="IInjectionAbortService"/>: exactly one injection is
/// allowed in flight at a time. <see cref="Begin"/> cancels any previous token
/// and hands back a fresh one under the lock; <see cref="TryAbort"/> only
/// cancels while that token is still the current one, so a press that arrives
/// after injection finished (or between injections) is a safe no-op.
/// </summary>
public sealed class InjectionAbortService : IInjectionAbortService, IDisposable
{
    private readonly object _lock = new();
    private CancellationTokenSource? _active;

    public bool IsInjecting
    {
        get { lock (_lock) return _active is not null; }
    }

    public CancellationToken Begin()
    {
        // Replacing the source under the lock means at most one token is live; an injection still
        // running on the old token sees it cancelled.
        lock (_lock)
        {
            _active?.Cancel();
            _active?.Dispose();
            _active = new CancellationTokenSource();
            return _active.Token;
        }
    }

    public void End(CancellationToken token)
    {
        lock (_lock)
        {
            // A late End from a superseded injection must not tear down the newer one's source.
            if (_active is null || _active.Token != token)
            {
                return;
            }

            _active.Dispose();
            _active = null;
        }
    }

    public bool TryAbort()
    {
        lock (_lock)
        {
            if (_active is null)
            {
                return false;
            }

            // The source stays in place after Cancel; End still has to be called to clear
            // IsInjecting.
            _active.Cancel();
            return true;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _active?.Dispose();
            _active = null;
        }
    }
}
