namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Counts consecutive all-zero mic frames and reports when the stream is dead.
///
/// A mic stream counts as dead once zero-sample bytes accumulate past the
/// threshold while the device reports running. Any frame carrying real
/// samples resets the count, so a briefly silent room stays healthy; a USB
/// firmware-missing device delivers all zeros as fast as it should be
/// delivering audio.
///
/// Pure counter: no device enumeration, no timing, no side effects. The
/// capture service feeds it one buffer per callback and owns the log and
/// restart response.
/// </summary>
public sealed class DeadStreamDetector
{
    private readonly long _deadStreamBytes;
    private long _zeroBytes;
    private bool _armed;
    private string? _deviceKey;

    /// <param name="deadStreamBytes">Accumulated zero-sample bytes at or past
    /// which the stream counts as dead.</param>
    public DeadStreamDetector(long deadStreamBytes)
    {
        _deadStreamBytes = deadStreamBytes;
    }

    /// <summary>Zero-sample bytes accumulated since the last real audio.</summary>
    public long CurrentZeroBytes => _zeroBytes;

    /// <summary>
    /// True once a frame with real samples has been seen. A dead stream is
    /// only reported on an armed detector, so an always-zero device a user
    /// never actually speaks into doesn't restart-loop on startup.
    /// </summary>
    public bool IsArmed => _armed;

    /// <summary>
    /// Account one mic buffer. Real audio resets the count and arms the
    /// detector. An all-zero buffer adds toward the threshold but can never
    /// report dead while disarmed. Returns true when the armed threshold is
    /// reached.
    /// </summary>
    /// <param name="deviceKey">Opaque identity for the capture device, e.g.
    /// "deviceNumber|name". When non-null and differing from the previous
    /// call's key the detector resets to disarmed: samples from a different
    /// device must never inherit the previous device's armed state. Null
    /// skips the check (the default), so a caller that never supplies a key
    /// behaves exactly as before.</param>
    public bool Add(int frameBytes, int peak, string? deviceKey = null)
    {
        if (deviceKey != null)
        {
            // A key change only resets when a previous key exists, so the first keyed call just
            // records its key and keeps any state built up by earlier null-key calls.
            if (_deviceKey != null && !string.Equals(deviceKey, _deviceKey, StringComparison.Ordinal))
            {
                _zeroBytes = 0;
                _armed = false;
            }

            _deviceKey = deviceKey;
        }

        // Any nonzero peak counts as real audio, so one faint sample is enough to clear the count
        // and arm.
        if (peak != 0)
        {
            _zeroBytes = 0;
            _armed = true;
            return false;
        }

        // While disarmed, zero frames are not even counted, so arming always starts from a zero
        // count.
        if (!_armed)
        {
            return false;
        }

        // With a threshold of 96000 and 3200-byte frames, the thirtieth consecutive zero frame
        // returns true, and every zero frame after it returns true again until Reset or Disarm.
        _zeroBytes += frameBytes;
        return _zeroBytes >= _deadStreamBytes;
    }

    /// <summary>Zero the count without disarming, for when recovery is judged
    /// more likely to help than hurt yet.</summary>
    public void Reset()
    {
        _zeroBytes = 0;
    }

    /// <summary>
    /// Zero the count and disarm. The next nonzero frame earns it back. Called
    /// once a recovery exhausts, so the watchdog re-detects instead of
    /// restart-looping on the first zero frame.
    /// </summary>
    public void Disarm()
    {
        _zeroBytes = 0;
        _armed = false;
    }
}
