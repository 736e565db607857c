using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Pipeline;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Shared microphone capture hub: single <see cref="IAudioCaptureService"/> instance, dual fan-out.
///
/// Only one <see cref="IAudioCaptureService"/> should hold the device at a time, so the preview
/// path and the transcription path share a single capture source. This hub owns that
/// one source and fans out PCM samples to:
///
///   1. Persistent consumers via the <see cref="MicDataAvailable"/> / <see cref="MicLevelChanged"/>
///      events (e.g. meter view-models).
///   2. One optional pipeline receiver via the <see cref="IPipelineAudioReceiver"/> seam (e.g. a
///      pipeline actually executing a dictation session).
///
/// <para><b>Receiver lifecycle.</b> Begin/End pairing is mandatory:
/// <see cref="BeginPipelineSubscription"/> marks the active subscription
/// and, unless suppressed, calls <see cref="IPipelineAudioReceiver.SeedAudio"/> with the ring
/// buffer's pre-speech audio. <see cref="EndPipelineSubscription"/> always pairs.</para>
///
/// <para><b>Subscription lifetime distinction.</b>
/// <see cref="HasActivePipelineSubscription"/> is the dedicated flag for "is a pipeline
/// subscription in flight?" — distinct from <see cref="IsActive"/> which is the capture state.
/// Persistent subscriptions on the events do not register as receivers. Calling
/// <see cref="BeginPipelineSubscription"/> while a subscription is active throws
/// <see cref="InvalidOperationException"/>, preserving the single-receiver contract.</para>
///
/// <para><b>Pre-speech ring buffer</b>: every captured PCM frame is mirrored into a
/// fixed-size 32,000-byte ring (~1 s at 16-kHz mono int16) regardless of whether a pipeline
/// receiver is attached. When a session begins with <c>seedPreSpeech = true</c>, the ring
/// snapshot is forwarded via <see cref="IPipelineAudioReceiver.SeedAudio"/> so speech that started
/// before the session was admitted still reaches the receiver.</para>
/// </summary>
public sealed class MicCaptureHub : IMicCaptureHub
{
    /// <summary>
    /// 16,000 samples per second at two bytes each gives 32,000 bytes for one second.
    /// </summary>
    private const int PreSpeechRingBytes = 32000; // ~1 s at 16 kHz mono int16.

    private readonly IAudioCaptureService _capture;
    private readonly ILogger<MicCaptureHub> _logger;

    /// <summary>
    /// The ring lock is always taken before the receiver lock, never the reverse, so the two cannot
    /// deadlock.
    /// </summary>
    private readonly object _ringLock = new();
    private readonly byte[] _ring = new byte[PreSpeechRingBytes];
    private int _ringWritePos;
    private bool _ringWrapped;

    private readonly object _receiverLock = new();
    private IPipelineAudioReceiver? _pipelineReceiver;

    private volatile bool _isActive;
    private bool _disposed;

    public MicCaptureHub(IAudioCaptureService capture, ILogger<MicCaptureHub> logger)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public bool IsActive => _isActive;

    /// <inheritdoc />
    public bool HasActivePipelineSubscription
    {
        get
        {
            lock (_receiverLock)
            {
                return _pipelineReceiver is not null;
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler<AudioDataEventArgs>? MicDataAvailable;

    /// <inheritdoc />
    public event EventHandler<AudioLevelEventArgs>? MicLevelChanged;

    /// <inheritdoc />
    public async Task StartAsync(string? deviceId = null, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second start while already active is ignored and keeps the current device even if a
        // different deviceId is passed.
        if (_isActive) return;

        // Handlers are attached before capture starts so no early frame is lost, and they are
        // detached again if starting fails.
        _capture.AudioDataAvailable += OnAudioDataAvailable;
        _capture.AudioLevelChanged += OnAudioLevelChanged;
        // _isActive is set before the await, so a concurrent StartAsync returns instead of
        // subscribing twice.
        _isActive = true;

        try
        {
            await _capture.StartCaptureAsync(deviceId).ConfigureAwait(false);
            _logger.LogInformation("MicCaptureHub started (device: {DeviceId})", deviceId ?? "default");
        }
        catch
        {
            _isActive = false;
            _capture.AudioDataAvailable -= OnAudioDataAvailable;
            _capture.AudioLevelChanged -= OnAudioLevelChanged;
            throw;
        }
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        if (!_isActive) return;

        // Auto-end any in-flight pipeline subscription so the receiver doesn't go orphaned.
        EndPipelineSubscription();

        // Handlers are detached before stopping the capture, so frames arriving during the stop no
        // longer reach the ring or the receiver.
        _capture.AudioDataAvailable -= OnAudioDataAvailable;
        _capture.AudioLevelChanged -= OnAudioLevelChanged;

        try
        {
            await _capture.StopCaptureAsync().ConfigureAwait(false);
        }
        finally
        {
            _isActive = false;
            // The ring is emptied so a later session never gets stale pre-speech audio from an
            // earlier capture.
            ClearRing();
            _logger.LogInformation("MicCaptureHub stopped");
        }
    }

    /// <inheritdoc />
    public void BeginPipelineSubscription(IPipelineAudioReceiver receiver, bool seedPreSpeech = true)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        byte[] seed;
        lock (_ringLock)
        {
            // Snapshot the ring INSIDE the lock so SeedAudio sees a consistent, time-ordered
            // window even if capture continues.
            seed = SnapshotRingLocked();

            // The receiver is attached while the ring lock is still held, so no frame lands
            // between the snapshot and the attach.
            lock (_receiverLock)
            {
                if (_pipelineReceiver is not null)
                {
                    throw new InvalidOperationException(
                        "A pipeline subscription is already active.");
                }
                _pipelineReceiver = receiver;
            }
        }

        // An empty ring or seedPreSpeech set to false skips seeding, but the subscription is still
        // active.
        if (seedPreSpeech && seed.Length > 0)
        {
            try
            {
                receiver.SeedAudio(seed);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Pipeline receiver threw during SeedAudio — ending subscription");
                EndPipelineSubscription();
            }
        }
    }

    /// <inheritdoc />
    public void EndPipelineSubscription()
    {
        IPipelineAudioReceiver? toEnd;
        // The receiver is detached under the lock and notified outside it, so EndSubscription runs
        // at most once per Begin even with concurrent callers.
        lock (_receiverLock)
        {
            toEnd = _pipelineReceiver;
            _pipelineReceiver = null;
        }

        if (toEnd is null) return;

        try
        {
            toEnd.EndSubscription();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pipeline receiver threw during EndSubscription");
        }
    }

    // ---- Internal capture handlers ----

    private void OnAudioDataAvailable(object? sender, AudioDataEventArgs e)
    {
        // Write the ring and read the receiver under the ring lock, so a Begin (which snapshots
        // and attaches under the same lock) never misses or duplicates a frame.
        var span = e.PcmData.Span;

        IPipelineAudioReceiver? receiver;
        lock (_ringLock)
        {
            WriteRingLocked(span);
            receiver = _pipelineReceiver;
        }

        // Persistent subscribers get every frame, whether or not a pipeline receiver is attached.
        MicDataAvailable?.Invoke(this, e);

        // Forward outside ring lock so blocking receivers can't deadlock
        // subsequent capture callbacks.
        if (receiver is not null)
        {
            try
            {
                // The span aliases the capture buffer and is valid only during this call; a
                // receiver that keeps the data must copy it.
                receiver.ReceiveAudio(span);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Pipeline receiver threw during ReceiveAudio — ending subscription");
                // A throwing receiver is dropped after one failure and later frames keep flowing
                // to the events.
                try { EndPipelineSubscription(); } catch { /* swallow secondary errors */ }
            }
        }
    }

    private void OnAudioLevelChanged(object? sender, AudioLevelEventArgs e)
    {
        MicLevelChanged?.Invoke(this, e);
    }

    // ---- Ring buffer helpers (caller holds _ringLock) ----

    private void WriteRingLocked(ReadOnlySpan<byte> data)
    {
        // If a single buffer is larger than the ring, keep only the tail.
        if (data.Length >= _ring.Length)
        {
            var keep = _ring.Length;
            data.Slice(data.Length - keep).CopyTo(_ring);
            _ringWritePos = 0;
            _ringWrapped = true;
            return;
        }

        var firstChunk = Math.Min(data.Length, _ring.Length - _ringWritePos);
        data.Slice(0, firstChunk).CopyTo(_ring.AsSpan(_ringWritePos));

        // For example, writing 3,000 bytes at position 31,000 puts 1,000 at the end and 2,000 at
        // the start, leaving the write position at 2,000.
        var wrap = data.Length - firstChunk;
        if (wrap > 0)
        {
            data.Slice(firstChunk).CopyTo(_ring.AsSpan(0));
            _ringWritePos = wrap;
            _ringWrapped = true;
        }
        else
        {
            _ringWritePos += firstChunk;
            // An exact fill to the end also marks the ring wrapped, so the snapshot returns all
            // 32,000 bytes.
            if (_ringWritePos == _ring.Length)
            {
                _ringWritePos = 0;
                _ringWrapped = true;
            }
        }
    }

    private byte[] SnapshotRingLocked()
    {
        // Before the first wrap only the bytes written so far are returned, in order from offset
        // 0.
        if (!_ringWrapped)
        {
            return _ring.AsSpan(0, _ringWritePos).ToArray();
        }

        // Time-ordered snapshot: tail (oldest, [_ringWritePos .. end]) then head (newest, [0 .. _ringWritePos]).
        var buf = new byte[_ring.Length];
        var tailLen = _ring.Length - _ringWritePos;
        _ring.AsSpan(_ringWritePos, tailLen).CopyTo(buf.AsSpan(0));
        _ring.AsSpan(0, _ringWritePos).CopyTo(buf.AsSpan(tailLen));
        return buf;
    }

    private void ClearRing()
    {
        lock (_ringLock)
        {
            _ringWritePos = 0;
            _ringWrapped = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposal does not await StopCaptureAsync; it detaches handlers and disposes the capture
        // source directly.
        _isActive = false;

        // End any dangling subscription so the receiver's resources get released.
        EndPipelineSubscription();

        _capture.AudioDataAvailable -= OnAudioDataAvailable;
        _capture.AudioLevelChanged -= OnAudioLevelChanged;
        _capture.Dispose();
    }
}
