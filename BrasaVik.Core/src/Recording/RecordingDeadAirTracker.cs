namespace BrasaVik.Core.Recording;

/// <summary>A sealed run of consecutive dead-quiet PCM that is long enough to indicate segment-drop risk.</summary>
public readonly record struct DeadAirRun(int OffsetBytes, int LengthBytes, bool InterruptedSignal);

/// <summary>
///Tracks runs of dead-quiet (peak amplitude ceiling: <see cref="QuietPeakCeiling"/>)
///microphone-forward audio during a single recording window.
///
///<para>
///**Threshold rationale:**
///</para>
///<list type="bullet">
///<item>Peak ceiling <b>64</b> int16 — above measured AGC self-noise floor (~55) with safe margin.</item>
///<item>Evidence window <b>20 ms</b> — amplitude+time evidence is acoustically meaningful at 20 ms.</item>
///<item>Live-noise-floor floor <b>200 ms</b> — at least this much quiet live-noise audio must have been observed so we
///don't report dead-air on pure silence sessions.</item>
///</list>
///
///<para>This tracker is <b>time-ordered</b>: chunks are fed in capture order.</para>
/// </summary>
public sealed class RecordingDeadAirTracker {
    public const int QuietPeakCeiling = 64;
    public const int EvidenceWindowMs = 20;
    public const int QuietLiveEvidenceMs = 200;

    /// <summary>
    /// Byte counts are turned into seconds at this rate, e.g. 6,400 bytes is 0.2 s.
    /// </summary>
    private const int BytesPerSecond = 32_000; // 16 kHz × 2 bytes (mono int16)
    /// <summary>
    /// 20 ms at 32,000 bytes per second; 6,400 below is 200 ms.
    /// </summary>
    private const int EvidenceWindowBytes = 640;
    private const int QuietLiveEvidenceBytes = 6_400;

    private readonly int _minRunBytes;
    private readonly int _maxTrackedRuns;
    private readonly object _lock = new();
    private readonly List<DeadAirRun> _runs = [];

    private int _totalBytes;
    private int _currentRunBytes;
    private int _runCount;
    private int _totalDeadBytes;
    private int _longestRunBytes;
    private int _quietLiveBytes;
    private int _lastLivePeak;
    private bool _currentRunCutSignal;
    private int _signalLossRunCount;
    private int _signalLossBytes;

    public RecordingDeadAirTracker(int minRunBytes, int maxTrackedRuns = 16) {
        _minRunBytes = minRunBytes;
        _maxTrackedRuns = maxTrackedRuns;
    }

    /// <summary>
    /// Every run statistic reads zero until 200 ms of quiet live audio has been seen, so a session
    /// that is silent throughout reports nothing.
    /// </summary>
    public int RunCount { get { lock (_lock) return Reportable ? _runCount : 0; } }
    public int TotalDeadBytes { get { lock (_lock) return Reportable ? _totalDeadBytes : 0; } }
    public int LongestRunBytes { get { lock (_lock) return Reportable ? _longestRunBytes : 0; } }
    public bool HasLiveNoiseFloor { get { lock (_lock) return _quietLiveBytes >= QuietLiveEvidenceBytes; } }
    public int SignalLossRunCount { get { lock (_lock) return Reportable ? _signalLossRunCount : 0; } }
    public int SignalLossBytes { get { lock (_lock) return Reportable ? _signalLossBytes : 0; } }

    public IReadOnlyList<DeadAirRun> Runs {
        get {
            lock (_lock) return Reportable ? _runs.ToArray() : [];
        }
    }
    public double TotalDeadSeconds => (double)TotalDeadBytes / BytesPerSecond;
    public double LongestRunSeconds => (double)LongestRunBytes / BytesPerSecond;
    public double SignalLossSeconds => (double)SignalLossBytes / BytesPerSecond;
    private bool Reportable => _quietLiveBytes >= QuietLiveEvidenceBytes;

    /// <summary>Add a chunk, in capture order.</summary>
    public void Add(ReadOnlySpan<byte> pcm) {
        if (pcm.IsEmpty)
            return;

        var chunkPeak = 0;
        var chunkQuietLiveBytes = 0;
        // The last window can be shorter than 640 bytes; an odd trailing byte is never read as a
        // sample.
        for (var start = 0; start < pcm.Length; start += EvidenceWindowBytes) {
            var count = Math.Min(EvidenceWindowBytes, pcm.Length - start);
            var windowPeak = PeakInt16(pcm.Slice(start, count));

            if (windowPeak > chunkPeak)
                chunkPeak = windowPeak;

            // Only windows that are quiet but not zero count as live-noise evidence; a hard-zero
            // window does not.
            if (windowPeak > 0 && windowPeak <= QuietPeakCeiling)
                chunkQuietLiveBytes += count;
        }

        lock (_lock) {
            // A chunk joins a dead-air run only when every sample in it is exactly zero; any
            // nonzero sample ends the run.
            if (chunkPeak == 0) {
                if (_currentRunBytes == 0) {
                    // A hard-zero run counts as signal loss only when it follows live audio
                    // whose peak was above the dead-air ceiling.
                    _currentRunCutSignal = _lastLivePeak > QuietPeakCeiling;
                }
                // A run may span many chunks; its length is settled only when a nonzero chunk
                // arrives or Complete is called.
                _currentRunBytes += pcm.Length;
            } else {
                SealCurrentRun();
                _lastLivePeak = chunkPeak;
            }

            _quietLiveBytes += chunkQuietLiveBytes;
            _totalBytes += pcm.Length;
        }
    }

    /// <summary>Peak of the absolute value for an int16 LE PCM span. O(n/2).</summary>
    private static int PeakInt16(ReadOnlySpan<byte> pcm) {
        var samples = pcm.Length / 2;
        var peak = 0;
        for (var i = 0; i < samples; i++) {
            short s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
            // Negating -32768 in int arithmetic gives 32768, which does not overflow.
            var abs = s < 0 ? -s : s;
            if (abs > peak) peak = abs;
        }
        return peak;
    }

    /// <summary>Seal any in-progress run at Stop. Idempotent (second call is a no-op).</summary>
    public void Complete() {
        lock (_lock) {
            SealCurrentRun();
        }
    }

    /// <summary>Full reset — exactly what a single <c>new RecordingDeadAirTracker(minRunBytes)</c> would start with.</summary>
    public void Reset() {
        lock (_lock) {
            _runs.Clear();
            _totalBytes = 0;
            _currentRunBytes = 0;
            _runCount = 0;
            _totalDeadBytes = 0;
            _longestRunBytes = 0;
            _quietLiveBytes = 0;
            _lastLivePeak = 0;
            _currentRunCutSignal = false;
            _signalLossRunCount = 0;
            _signalLossBytes = 0;
        }
    }

    /// <summary>Seal current run if it meets the min-run threshold. Must hold <see cref="_lock"/>.</summary>
    private void SealCurrentRun() {
        // Clearing the flag here also resets it when there is no open run, so it cannot leak into
        // the next run.
        if (_currentRunBytes == 0) {
            _currentRunCutSignal = false;
            return;
        }

        // Runs shorter than minRunBytes are dropped without trace and do not count toward any
        // total.
        if (_currentRunBytes >= _minRunBytes) {
            _runCount++;
            _totalDeadBytes += _currentRunBytes;
            if (_currentRunBytes > _longestRunBytes)
                _longestRunBytes = _currentRunBytes;
            if (_currentRunCutSignal) {
                _signalLossRunCount++;
                _signalLossBytes += _currentRunBytes;
            }
            // After maxTrackedRuns entries, later runs still update the counts and totals but no
            // longer appear in Runs.
            if (_runs.Count < _maxTrackedRuns) {
                _runs.Add(new DeadAirRun(
                    OffsetBytes: _totalBytes - _currentRunBytes,
                    LengthBytes: _currentRunBytes,
                    InterruptedSignal: _currentRunCutSignal
                ));
            }
        }
        _currentRunBytes = 0;
        _currentRunCutSignal = false;
    }
}
