namespace BrasaVik.Core.Audio;

/// <summary>
/// Coalesces back-to-back OS device-list refreshes.
/// </summary>
/// <remarks>
/// A single Bluetooth connect can fire the platform default-device and device-list notifications in
/// rapid succession, which makes "<c>RefreshDevices</c>" run twice microseconds apart. That hammer
/// older headsets, which can't re-negotiate HFP+A2DP that fast and end up on the monaural A2DP
/// profile. <see cref="TryBegin"/> admits the first refresh for each connect <i>burst</i> and drops
/// the rest until the gap has been quiet for the minimum interval.
/// </remarks>
public sealed class DeviceRefreshThrottle
{
    private readonly TimeSpan _minInterval;
    private DateTime? _lastUtc;
    private readonly object _gate = new();

    /// <param name="minInterval">The quiet period that must elapse before another refresh is admitted.</param>
    public DeviceRefreshThrottle(TimeSpan minInterval)
    {
        // A zero interval is allowed and admits every call, since no non-negative elapsed time is
        // below zero.
        if (minInterval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(minInterval));
        _minInterval = minInterval;
    }

    /// <summary>
    /// Returns <c>true</c> when a refresh should run. The decision is atomic, so concurrent handlers
    /// cannot both be admitted.
    /// </summary>
    public bool TryBegin(DateTime nowUtc)
    {
        lock (_gate)
        {
            // The first call after construction or Reset has no baseline and is always admitted.
            if (_lastUtc is { } last)
            {
                var elapsed = nowUtc - last;
                // The elapsed<min guard also admits an out-of-order timestamp rather than stalling
                // the throttle forever if the clock ever steps backwards.
                if (elapsed >= TimeSpan.Zero && elapsed < _minInterval)
                    return false;
            }

            // Only admitted calls move the baseline, so a rejected call does not extend the quiet
            // window; with 500 ms, calls at 0, 300 and 600 ms admit the first and the third.
            _lastUtc = nowUtc;
            return true;
        }
    }

    /// <summary>Non-forced refresh check: false while the last admitted refresh is within the quiet period.</summary>
    public bool ShouldRefresh(DateTime nowUtc) => TryBegin(nowUtc);

    private readonly SemaphoreSlim _turn = new(1, 1);

    /// <summary>Waits until no other refresh runs; disposing the result ends this caller's turn.</summary>
    public async Task<IDisposable> WaitTurnAsync()
    {
        await _turn.WaitAsync().ConfigureAwait(false);
        return new Turn(_turn);
    }

    private sealed class Turn(SemaphoreSlim gate) : IDisposable
    {
        private int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) gate.Release(); }
    }

    /// <summary>Clears the quiet-period clock so the next refresh is always admitted.</summary>
    public void Reset()
    {
        lock (_gate)
            _lastUtc = null;
    }
}
