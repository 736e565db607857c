namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Pure decision logic for the app's CPU watchdog; the injected "now" keeps it deterministic.
/// A restart is decided only when process CPU stays above the threshold
/// for the sustained duration AND no active work is in
/// flight AND the post-work cooldown has elapsed.
/// </summary>
public sealed class CpuWatchdog
{
    private readonly double _cpuThreshold;
    private readonly TimeSpan _sustainedDuration;
    private readonly TimeSpan _postWorkCooldown;

    private DateTime? _highCpuSinceUtc;
    private DateTime _lastActiveUtc;

    public CpuWatchdog(double cpuThreshold, TimeSpan sustainedDuration, TimeSpan postWorkCooldown, DateTime nowUtc)
    {
        _cpuThreshold = cpuThreshold;
        _sustainedDuration = sustainedDuration;
        _postWorkCooldown = postWorkCooldown;
        // Starting the last-work time at construction means a restart needs the full cooldown
        // after startup even with no work.
        _lastActiveUtc = nowUtc;
    }

    public TimeSpan? HighCpuDuration(DateTime nowUtc)
    {
        if (_highCpuSinceUtc is null) return null;
        return nowUtc - _highCpuSinceUtc;
    }

    public enum Decision
    {
        /// <summary>Quiet idle: CPU low, no work, nothing notable.</summary>
        Idle,
        /// <summary>Work is in flight; watchdog stays out of the way.</summary>
        ActiveWork,
        /// <summary>Idle but CPU is high while still observing (streak/cooldown not yet decided).</summary>
        Watching,
        /// <summary>CPU has stayed high long enough while idle; a restart is due.</summary>
        Restart,
    }

    public Decision Evaluate(double cpuPercent, bool isActiveWork, DateTime nowUtc)
    {
        if (isActiveWork)
        {
            // Any genuine work resets the cooldown clock and breaks any high-CPU streak.
            _lastActiveUtc = nowUtc;
            _highCpuSinceUtc = null;
            return Decision.ActiveWork;
        }

        // Strictly greater is required; CPU exactly at the threshold counts as low and ends the
        // streak.
        if (cpuPercent > _cpuThreshold)
        {
            // The streak start is set only on the first high sample, so consecutive high samples
            // accumulate; any low or active sample resets it.
            _highCpuSinceUtc ??= nowUtc;

            var sustained = nowUtc - _highCpuSinceUtc.Value;
            var sinceLastWork = nowUtc - _lastActiveUtc;

            // Both conditions are required. For example, with a 5 min cooldown and a 2 min
            // duration, high CPU starting 1 min after work ends gives Restart only at 5 min after
            // work, not at 3 min.
            if (sustained >= _sustainedDuration && sinceLastWork >= _postWorkCooldown)
                return Decision.Restart;

            return Decision.Watching;
        }

        _highCpuSinceUtc = null;
        return Decision.Idle;
    }
}
