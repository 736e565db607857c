namespace BrasaVik.Core.Sync;

/// <summary>
/// Debounced local-change trigger: a burst of <see cref="Raise"/> calls fires <see cref="Changed"/> once,
/// after the quiet period, so writers that raise before their transaction commits are seen after it.
/// </summary>
public sealed class LocalChangeSignal : ILocalChangeSignal, IDisposable
{
    private readonly TimeSpan _debounce;
    private readonly Timer _timer;

    public LocalChangeSignal() : this(TimeSpan.FromMilliseconds(500)) { }

    public LocalChangeSignal(TimeSpan debounce)
    {
        _debounce = debounce;
        _timer = new Timer(_ => Changed?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler? Changed;

    public void Raise() => _timer.Change(_debounce, Timeout.InfiniteTimeSpan);

    public void Dispose() => _timer.Dispose();
}
