namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Decides when sustained high process CPU is the wake-word detector doing its expected
/// decode work rather than a failure worth reporting.
///
/// High CPU counts as benign only while the detector is listening and a decode completed
/// recently, and never for longer than <see cref="MaxExemptionDuration"/>. With no
/// evidence of a running decode pump, high CPU is reported as usual.
/// </summary>
public static class WakeWordCpuActivity
{
    /// <summary>
    /// How recent the last completed decode must be to count as "the pump is running".
    /// </summary>
    public static readonly TimeSpan DecodeRecencyWindow = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Ceiling on how long the exemption can hold. Past this ceiling high CPU is
    /// reported even if a decode just ran.
    /// </summary>
    public static readonly TimeSpan MaxExemptionDuration = TimeSpan.FromMinutes(5);

    /// <param name="listening">Is the detector currently listening?</param>
    /// <param name="lastDecodeUtc">Wall-clock time of the last completed decode, if any.</param>
    /// <param name="nowUtc">Current wall-clock time.</param>
    /// <param name="continuousHighCpu">How long CPU has been continuously above threshold.</param>
    public static bool IsBenignDecodeLoad(
        bool listening,
        DateTime? lastDecodeUtc,
        DateTime nowUtc,
        TimeSpan continuousHighCpu)
    {
        // The ceiling is checked first, so even a decode that just finished cannot extend the
        // exemption past five minutes.
        if (continuousHighCpu >= MaxExemptionDuration) return false;
        if (!listening || lastDecodeUtc is not { } last) return false;

        // A decode time later than now (a clock step backwards) gives a negative span and is
        // rejected.
        var sinceDecode = nowUtc - last;
        return sinceDecode >= TimeSpan.Zero && sinceDecode <= DecodeRecencyWindow;
    }
}
