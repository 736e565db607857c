namespace BrasaVik.UI;

/// <summary>
/// Whole-system CPU use between two calls, in percent of one core (like the process figure next to it).
/// Linux reads /proc/stat; elsewhere there is no figure (null).
/// </summary>
public sealed class SystemCpuSampler
{
    private (long Busy, long Total)? _last;

    public double? SamplePercent()
    {
        if (!OperatingSystem.IsLinux()) return null;
        try
        {
            // "cpu  user nice system idle iowait irq softirq steal ..." in clock ticks
            var f = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            long total = f.Take(8).Sum(), busy = total - f[3] - f[4];
            var last = _last;
            _last = (busy, total);
            if (last is not { } l || total <= l.Total) return null;
            return 100.0 * Environment.ProcessorCount * (busy - l.Busy) / (total - l.Total);
        }
        catch (IOException) { return null; }
    }
}
