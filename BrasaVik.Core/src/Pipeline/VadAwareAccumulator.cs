using System.Collections.Concurrent;

namespace BrasaVik.Core.Pipeline;

/// <summary>
/// VAD-aware audio accumulator with overlap buffer for smooth chunk transitions.
/// 
/// Accumulates PCM audio only during detected speech (with pre/post padding),
/// providing clean speech-only chunks for ASR streaming.
/// 
/// Overlap buffer: When streaming enabled, segments can retain a configurable overlap
/// (default 0, disabled) carried from the end of the previous segment into the start
/// of the next. This prevents word truncation at segment boundaries.
/// The overlap is PCM-based (before any container conversion).
/// </summary>
public class VadAwareAccumulator
{
    /// <summary>
    /// One lock guards every buffer list and counter below; only TotalRawBytes and TrackRawInput
    /// bypass it and use Interlocked instead.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<byte[]> _speechBuffers = new();
    private readonly Queue<byte[]> _preSpeechRing = new();
    private readonly List<byte[]> _rawFallbackBuffers = new();

    // Raw fallback bounds
    private const int BytesPerSecond = 32000; // 16kHz mono 16-bit
    /// <summary>
    /// 120 s at 32000 bytes/s is 3,840,000 bytes, which keeps the pre-speech fallback far below int
    /// overflow.
    /// </summary>
    private const int MaxFallbackBytes = 120 * BytesPerSecond; // 120 seconds

    // Segmentation bounds
    private const int MinSegmentBytes = 16000; // 0.5 seconds
    /// <summary>
    /// Only the last 3 s (96000 bytes) of a forced segment are scanned for a quiet split point.
    /// </summary>
    private const int SearchWindowBytes = 96000; // 3 seconds
    /// <summary>
    /// 1600 bytes is 800 samples, or 50 ms at 16 kHz, for each RMS window.
    /// </summary>
    private const int AnalysisWindowBytes = 1600; // 50ms

    /// <summary>Pre-speech audio to include before speech onset (ms). Default 300ms.</summary>
    public int PreSpeechPaddingMs { get; set; } = 300;

    /// <summary>Post-speech audio to include after speech ends (ms). Default 500ms.</summary>
    public int PostSpeechPaddingMs { get; set; } = 500;

    /// <summary>Legacy VAD-continuity silence threshold (ms). Used for pre-speech tail logic.</summary>
    public int SilenceThresholdMs { get; set; } = 3000;

    /// <summary>Silence duration (ms) to bridge with zero bytes when speech resumes. Prevents Vosk from misattributing next syllable to previous segment. Default 200ms.</summary>
    public int SilenceBridgeMs { get; set; } = 200;

    /// <summary>Per-segment close threshold (ms). A continuously accumulated speech segment is flushed once this much
    /// contiguous speech-free audio has elapsed after its speech has ended. Default 500ms (0.5s).</summary>
    public int SegmentSilenceThresholdMs { get; set; } = 500;

    /// <summary>Hard ceiling on segment length (ms). If speech runs continuously for this duration without a quiet
    /// window, the segment is force-closed at the best split point by
    /// <see cref="ForceEmitAtQuietPoint"/>. Default 5000ms (5s).</summary>
    public int MaxSegmentDurationMs { get; set; } = 5000;

    /// <summary>Whether speech segments are emitted through <see cref="SegmentReady"/> while audio accumulates.</summary>
    public bool StreamingEnabled { get; set; }

    /// <summary>
    /// Duration of audio to carry from the end of one segment to the start of the next (ms).
    /// Prevents word truncation at boundaries. Default 0 (disabled).
    /// </summary>
    public int OverlapMs { get; set; } = 0;

    /// <summary>
    /// All counters below are byte counts at 32000 bytes per second; 16000 bytes equals 0.5 s.
    /// </summary>
    private bool _isSpeechActive;
    private int _preSpeechBytes;
    private int _silenceBytesSinceLastSpeech;
    private bool _hasSpeechOccurred;
    private int _postSpeechBytesRemaining;
    private int _rawFallbackBytes;

    // Per-speaker segmentation state
    private int _speechOnlyBytes;
    /// <summary>
    /// This counter also changes through Interlocked in TrackRawInput, so reads outside the lock
    /// can be stale.
    /// </summary>
    private int _totalRawBytes;

    /// <summary>
    /// Fires when a speech segment is ready for processing (streaming mode only).
    /// </summary>
    public event Action<byte[]>? SegmentReady;

    /// <summary>Overlap buffer size in bytes, derived from OverlapMs.</summary>
    private int OverlapBytes => OverlapMs * BytesPerSecond / 1000;

    // Byte-threshold conversions (derived from ms properties)
    private int SegmentSilenceThresholdBytes => SegmentSilenceThresholdMs * BytesPerSecond / 1000;
    /// <summary>
    /// Example: 5000 ms * 32000 / 1000 = 160000 bytes. The multiplication comes first so fractional
    /// seconds survive the integer division.
    /// </summary>
    private int MaxSegmentDurationBytes => MaxSegmentDurationMs * BytesPerSecond / 1000;
    private int PreSpeechMaxBytes => PreSpeechPaddingMs * BytesPerSecond / 1000;
    private int PostSpeechMaxBytes => PostSpeechPaddingMs * BytesPerSecond / 1000;
    private int SilenceThresholdBytes => SilenceThresholdMs * BytesPerSecond / 1000;
    private int SilenceBridgeBytes => SilenceBridgeMs * BytesPerSecond / 1000;

    /// <summary>
    /// Set the current speech state from an external VAD source.
    /// Must be called before AddBuffer for each PCM chunk.
    /// </summary>
    public void SetSpeechState(bool isSpeech)
    {
        lock (_lock)
        {
            // Only the silence-to-speech edge does this work; a repeated SetSpeechState(true)
            // leaves all buffers as they are.
            if (isSpeech && !_isSpeechActive)
            {
                // Transition: silence -> speech
                // Insert a silence bridge only when returning from a REAL silence
                // gap (longer than SilenceThresholdMs).
                if (_hasSpeechOccurred && _silenceBytesSinceLastSpeech > SilenceThresholdBytes)
                {
                    // The bridge length comes from SilenceBridgeMs; for example, 200 ms gives 6400
                    // zero bytes.
                    _speechBuffers.Add(new byte[SilenceBridgeBytes]);
                }

                // Always drain the pre-speech ring into the speech buffers so the
                // start of the speech (and any short gap before it) is not lost.
                while (_preSpeechRing.Count > 0)
                {
                    // The ring is drained in arrival order, so the pre-roll stays in time order
                    // ahead of the new speech.
                    _speechBuffers.Add(_preSpeechRing.Dequeue());
                }
                _preSpeechBytes = 0;

                _hasSpeechOccurred = true;
                _silenceBytesSinceLastSpeech = 0;
                // Onset cancels any post-speech tail still pending from the last utterance.
                _postSpeechBytesRemaining = 0;

                // Once speech is detected, discard raw fallback buffers entirely.
                _rawFallbackBuffers.Clear();
                // Once speech has been seen, the fallback is never refilled, because the
                // raw-fallback branch in AddBuffer requires !_hasSpeechOccurred.
                _rawFallbackBytes = 0;
            }
            else if (!isSpeech && _isSpeechActive)
            {
                // Speech-to-silence arms the tail; later AddBuffer calls count it down by whole
                // buffers.
                _postSpeechBytesRemaining = PostSpeechMaxBytes;
            }

            _isSpeechActive = isSpeech;
        }
    }

    /// <summary>
    /// Add a raw PCM data buffer. Only added when speech is active + pre/post padding.
    /// In streaming mode, also emits speech segments for immediate processing.
    /// </summary>
    public void AddBuffer(ReadOnlyMemory<byte> pcmData)
    {
        // The input is copied because the caller may reuse its memory; this copy may then be
        // stored in several lists.
        var buffer = pcmData.ToArray();
        byte[]? segmentToEmit = null;

        lock (_lock)
        {
            if (_isSpeechActive)
            {
                _speechBuffers.Add(buffer);
                _speechOnlyBytes += buffer.Length;

                // Hard ceiling: if speech has run continuously past MaxSegmentDurationMs, force-emit at a quiet point.
                if (StreamingEnabled
                    && MaxSegmentDurationMs > 0
                    && _speechOnlyBytes >= MaxSegmentDurationBytes
                    && _speechOnlyBytes >= MinSegmentBytes)
                {
                    // This is only reached in streaming mode. ForceEmitAtQuietPoint resets
                    // _speechBuffers and _speechOnlyBytes to the remaining tail.
                    segmentToEmit = ForceEmitAtQuietPoint();
                    if (OverlapMs > 0 && segmentToEmit.Length > OverlapBytes)
                    {
                        var overlapSlice = new byte[OverlapBytes];
                        Buffer.BlockCopy(segmentToEmit, segmentToEmit.Length - OverlapBytes, overlapSlice, 0, OverlapBytes);
                        // The overlap goes in front of the tail, so the next segment repeats the
                        // last OverlapBytes of this one.
                        _speechBuffers.Insert(0, overlapSlice);
                    }
                }
            }
            else if (_postSpeechBytesRemaining > 0)
            {
                // During post-speech tail: accumulate but do NOT feed ring
                _speechBuffers.Add(buffer);
                // The tail ends on the first buffer that takes it to zero, so it may run past
                // PostSpeechPaddingMs by up to one buffer.
                _postSpeechBytesRemaining = Math.Max(0, _postSpeechBytesRemaining - buffer.Length);
            }
            else
            {
                // Silence/Background state
                _silenceBytesSinceLastSpeech += buffer.Length;

                _preSpeechRing.Enqueue(buffer);
                _preSpeechBytes += buffer.Length;

                // Cap pre-speech pad at PreSpeechMaxBytes, except during a short gap after speech:
                // there the whole gap is kept so it rejoins the speech when it resumes.
                if (!_hasSpeechOccurred || _silenceBytesSinceLastSpeech > SilenceThresholdBytes)
                {
                    // The oldest chunks are dropped whole, so the pad can fall short of
                    // PreSpeechMaxBytes by up to one chunk.
                    while (_preSpeechBytes > PreSpeechMaxBytes && _preSpeechRing.Count > 0)
                    {
                        var excess = _preSpeechRing.Dequeue();
                        _preSpeechBytes -= excess.Length;
                    }
                }

                // Speech-gap segmentation: only if a segment is in progress. A brief VAD false-negative followed by
                // continued speech must NOT split a single logical phrase into fragments.
                if (StreamingEnabled
                    && _hasSpeechOccurred
                    && _speechBuffers.Count > 0
                    && _silenceBytesSinceLastSpeech >= SegmentSilenceThresholdBytes)
                {
                    // A segment with less than 0.5 s of speech is dropped rather than emitted, but
                    // its buffers are still cleared.
                    if (_speechOnlyBytes >= MinSegmentBytes)
                    {
                        segmentToEmit = CombineSpeechBuffers();
                    }

                    // Reset for next segment
                    _speechBuffers.Clear();
                    _speechOnlyBytes = 0;
                }
            }

            // Raw fallback: accumulate until speech is first detected, up to the max bound
            if (!_hasSpeechOccurred && _rawFallbackBytes < MaxFallbackBytes)
            {
                _rawFallbackBuffers.Add(buffer);
                _rawFallbackBytes += buffer.Length;
            }
        }

        // The event fires after the lock is released, so a handler can call back into this
        // instance without deadlock.
        if (segmentToEmit != null)
        {
            // Emit OUTSIDE the lock to avoid deadlock AND preserve sequential state updates
            SegmentReady?.Invoke(segmentToEmit);
        }
    }

    /// <summary>Combines all buffered speech data into a single byte array. No lock.</summary>
    private byte[] CombineSpeechBuffers()
    {
        var total = _speechBuffers.Sum(b => b.Length);
        var combined = new byte[total];
        int offset = 0;
        foreach (var b in _speechBuffers)
        {
            Buffer.BlockCopy(b, 0, combined, offset, b.Length);
            offset += b.Length;
        }
        return combined;
    }

    /// <summary>
    /// Force-emit at the quietest point in the accumulated buffer.
    /// Looks back SearchWindowBytes for a split point, finding the local minimum in RMS amplitude.
    /// </summary>
    private byte[] ForceEmitAtQuietPoint()
    {
        // Combine speech buffers
        var pcm = CombineSpeechBuffers();

        // Define search range for split point (scan last SearchWindowBytes of audio)
        int searchByteLimit = MinSegmentBytes; // minimum segment bytes at front
        // The first 0.5 s is never a split candidate, so a forced segment is always at least
        // MinSegmentBytes long.
        int searchStart = Math.Max(searchByteLimit, pcm.Length - SearchWindowBytes);

        // Scan in windows to find the quietest point
        int bestSplitByte = pcm.Length; // default: everything
        // Because the comparison below is <=, ties move the split to the latest equally quiet
        // window.
        float minRms = float.MaxValue;

        for (int i = searchStart; i + AnalysisWindowBytes <= pcm.Length; i += AnalysisWindowBytes)
        {
            float rms = ComputeWindowRms(pcm, i, AnalysisWindowBytes);
            if (rms <= minRms)
            {
                minRms = rms;
                // The split falls at the window's midpoint; for example, a window at 100000 splits
                // at 100800. That stays sample-aligned, since 800 is even.
                bestSplitByte = i + (AnalysisWindowBytes / 2);
            }
        }

        // If no window fits, bestSplitByte stays at pcm.Length and the whole buffer is emitted.
        var result = new byte[bestSplitByte];
        Buffer.BlockCopy(pcm, 0, result, 0, bestSplitByte);

        _speechBuffers.Clear();
        if (bestSplitByte < pcm.Length)
        {
            var tailLength = pcm.Length - bestSplitByte;
            var tail = new byte[tailLength];
            Buffer.BlockCopy(pcm, bestSplitByte, tail, 0, tailLength);
            _speechBuffers.Add(tail);
            _speechOnlyBytes = tailLength;
        }
        else
        {
            _speechOnlyBytes = 0;
        }

        return result;
    }

    private static float ComputeWindowRms(byte[] pcm, int offset, int length)
    {
        double sum = 0;
        int count = length / 2;
        for (int j = 0; j < count; j++)
        {
            int idx = offset + (j * 2);
            short sample = (short)(pcm[idx] | (pcm[idx + 1] << 8));
            sum += sample * sample;
        }
        // The result is normalized RMS in the range 0..1. It assumes little-endian 16-bit samples,
        // and count is at least 1 for 1600-byte windows.
        return (float)Math.Sqrt(sum / count) / 32768f;
    }

    /// <summary>
    /// Get the accumulated speech-only PCM audio. Speech buffers + post-speech tail.
    /// </summary>
    public byte[] GetAccumulatedAudio()
    {
        lock (_lock)
        {
            if (_hasSpeechOccurred)
            {
                // Reseed any accrued pre-speech chunks into the active speech buffers before compiling the audio
                if (_preSpeechRing.Count > 0)
                {
                    // Both branches drain the ring; the long-gap branch also puts a zero bridge
                    // before it, matching the speech-onset path.
                    if (_silenceBytesSinceLastSpeech > SilenceThresholdBytes)
                    {
                        _speechBuffers.Add(new byte[SilenceBridgeBytes]);
                        while (_preSpeechRing.Count > 0)
                        {
                            _speechBuffers.Add(_preSpeechRing.Dequeue());
                        }
                        _preSpeechBytes = 0;
                    }
                    else
                    {
                        while (_preSpeechRing.Count > 0)
                        {
                            _speechBuffers.Add(_preSpeechRing.Dequeue());
                        }
                        _preSpeechBytes = 0;
                    }
                }
            }

            // Before any speech, this returns up to 120 s of raw fallback audio.
            var buffers = _speechBuffers.Count > 0 ? _speechBuffers : _rawFallbackBuffers;

            if (buffers.Count == 0)
            {
                return Array.Empty<byte>();
            }

            var total = buffers.Sum(b => b.Length);
            var combined = new byte[total];
            int offset = 0;
            foreach (var b in buffers)
            {
                Buffer.BlockCopy(b, 0, combined, offset, b.Length);
                offset += b.Length;
            }
            return combined;
        }
    }

    /// <summary>Get total duration of accumulated audio.</summary>
    public TimeSpan GetAccumulatedDuration()
    {
        lock (_lock)
        {
            var buffers = _speechBuffers.Count > 0 ? _speechBuffers : _rawFallbackBuffers;
            var totalBytes = buffers.Sum(b => b.Length);
            return TimeSpan.FromSeconds((double)totalBytes / BytesPerSecond);
        }
    }

    /// <summary>
    /// Copies the combined snapshot of the live speech buffers into a new flat array
    /// without finalizing the session or wiping internal buffers.
    /// </summary>
    public byte[] GetCurrentSpeechSnapshot()
    {
        lock (_lock)
        {
            if (_speechBuffers.Count == 0)
            {
                return Array.Empty<byte>();
            }
            return CombineSpeechBuffers();
        }
    }

    /// <summary>
    /// Retroactively re-apply processing (e.g., soft-limiter gain ramp) to every buffer
    /// already accumulated for this segment, so that buffers accumulated before the caller
    /// knew about the gain are also shaped.
    /// De-duplicates by reference: buffers can transiently live in multiple fields.
    /// </summary>
    /// <param name="gainRatio">Linear gain factor (1.0 = no change).</param>
    /// <param name="softLimiter">Soft-limiter applied after gain to prevent clipping.</param>
    public void RetroactivelyApplyGain(float gainRatio, Func<float, float> softLimiter)
    {
        lock (_lock)
        {
            // The set compares by reference, so a buffer held in two collections gets the gain
            // only once.
            var processed = new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
            ReGainBuffers(_speechBuffers, gainRatio, softLimiter, processed);
            ReGainBuffers(_preSpeechRing, gainRatio, softLimiter, processed);
            ReGainBuffers(_rawFallbackBuffers, gainRatio, softLimiter, processed);
        }
    }

    private static void ReGainBuffers(System.Collections.Generic.IEnumerable<byte[]> buffers, float gainRatio, Func<float, float> softLimiter, HashSet<byte[]> processed)
    {
        foreach (var buffer in buffers)
        {
            if (processed.Add(buffer))
            {
                ReGainBuffer(buffer, gainRatio, softLimiter);
            }
        }
    }

    private static void ReGainBuffer(byte[] pcm, float gainRatio, Func<float, float> softLimiter)
    {
        int sampleCount = pcm.Length / 2;
        for (int i = 0; i < sampleCount; i++)
        {
            int offset = i * 2;
            short sample = (short)(pcm[offset] | (pcm[offset + 1] << 8));
            float floatSample = sample / 32768f * gainRatio;
            var limited = softLimiter(floatSample);
            // A limiter output outside -1..1 would wrap when cast to short.
            short outputSample = (short)(limited * 32767f);
            pcm[offset] = (byte)(outputSample & 0xFF);
            pcm[offset + 1] = (byte)((outputSample >> 8) & 0xFF);
        }
    }

    /// <summary>
    /// Truncate accumulated audio by removing data from the end.
    /// Used for finalization drain filtering.
    /// </summary>
    public void TruncateFromEnd(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero) return;
        // Example: 0.25 s is 8000 bytes, removed from the newest speech buffers backwards.
        var bytesToTruncate = (int)(duration.TotalSeconds * BytesPerSecond);

        lock (_lock)
        {
            // The pre-speech ring is dropped entirely, whatever the duration.
            _preSpeechRing.Clear();
            _preSpeechBytes = 0;

            var bytesRemainingToTruncate = 0;
            while (_speechBuffers.Count > 0 && bytesRemainingToTruncate < bytesToTruncate)
            {
                var last = _speechBuffers[_speechBuffers.Count - 1];
                if (bytesRemainingToTruncate + last.Length <= bytesToTruncate)
                {
                    _speechBuffers.RemoveAt(_speechBuffers.Count - 1);
                    bytesRemainingToTruncate += last.Length;
                }
                else
                {
                    // Only the last buffer is cut partway; its leading bytes are kept.
                    var keepBytes = last.Length - (bytesToTruncate - bytesRemainingToTruncate);
                    var keep = new byte[keepBytes];
                    Buffer.BlockCopy(last, 0, keep, 0, keepBytes);
                    _speechBuffers[_speechBuffers.Count - 1] = keep;
                    bytesRemainingToTruncate = bytesToTruncate;
                }
            }

            // This treats every removed byte as speech, and clamps at zero.
            _speechOnlyBytes = Math.Max(0, _speechOnlyBytes - bytesRemainingToTruncate);
        }
    }

    /// <summary>Clear all accumulated audio, VAD state, and segmentation state.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _speechBuffers.Clear();
            _preSpeechRing.Clear();
            _preSpeechBytes = 0;
            _rawFallbackBuffers.Clear();
            _rawFallbackBytes = 0;
            _isSpeechActive = false;
            _silenceBytesSinceLastSpeech = 0;
            _hasSpeechOccurred = false;
            _postSpeechBytesRemaining = 0;
            _speechOnlyBytes = 0;
            // _totalRawBytes is reset here under the lock, but TrackRawInput updates it without
            // the lock.
            _totalRawBytes = 0;
        }
    }

    /// <summary>Whether the accumulator has any data.</summary>
    public bool HasData
    {
        get { lock (_lock) return _speechBuffers.Count > 0; }
    }

    /// <summary>Total bytes received from mic, including silence, WAKE, and ignored audio.</summary>
    public int TotalRawBytes => _totalRawBytes;

    /// <summary>Track a raw input buffer regardless of VAD state.</summary>
    public void TrackRawInput(int byteCount)
    {
        Interlocked.Add(ref _totalRawBytes, byteCount);
    }
}
