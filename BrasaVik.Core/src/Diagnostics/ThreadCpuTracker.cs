namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Takes snapshots of per-thread CPU seconds and attributes CPU time to threads by
/// differencing consecutive snapshots. Used to find which thread is eating CPU.
/// </summary>
public sealed class ThreadCpuTracker
{
    private readonly int _topN;
    /// <summary>
    /// Holds the previous call's readings keyed by native thread id; each call replaces it
    /// wholesale, so a thread that disappears drops out of the baseline.
    /// </summary>
    private Dictionary<int, double> _previous = new();

    public ThreadCpuTracker(int topN = 5) => _topN = topN;

    /// <summary>
    /// Records the current per-thread CPU readings and returns the top threads by CPU
    /// consumed <em>since the previous call</em>. The first call returns nothing — there
    /// is no baseline yet.
    /// </summary>
    public IReadOnlyList<ThreadCpuSample> Sample(IEnumerable<(int NativeId, double CpuSeconds)> readings)
    {
        var current = new Dictionary<int, double>();
        var deltas = new List<ThreadCpuSample>();

        foreach (var (nativeId, cpuSeconds) in readings)
        {
            // A repeated id within one call keeps only its last reading as the next baseline,
            // though each occurrence can still add its own delta.
            current[nativeId] = cpuSeconds;
            if (_previous.TryGetValue(nativeId, out var last))
            {
                var delta = cpuSeconds - last;
                // Threads new since the last call, and zero or negative deltas such as a reused id
                // with a reset counter, are left out.
                if (delta > 0)
                    deltas.Add(new ThreadCpuSample(nativeId, delta * 1000));
            }
        }

        _previous = current;
        deltas.Sort((a, b) => b.CpuMs.CompareTo(a.CpuMs));

        return deltas.Count <= _topN ? deltas : deltas.GetRange(0, _topN);
    }

    /// <summary>
    /// The share of total CPU consumed by the single busiest thread — near 1.0 means one
    /// thread dominates (the runaway case), near 1/N means the load is spread across N
    /// threads (ordinary multi-threaded work).
    /// </summary>
    public static double Concentration(IReadOnlyList<ThreadCpuSample> samples)
    {
        // An empty or all-zero sample set reports 0 rather than dividing by zero.
        if (samples.Count == 0) return 0;
        double total = 0, max = 0;
        foreach (var s in samples)
        {
            total += s.CpuMs;
            if (s.CpuMs > max) max = s.CpuMs;
        }

        // Example: busiest 30 of a 40 total gives 0.75.
        return total <= 0 ? 0 : max / total;
    }
}
