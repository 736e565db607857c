namespace BrasaVik.Core.Pipeline;

/// <summary>
///Backlog 6002008 — fixed-size ring buffer of recently-captured PCM bytes,
///owned by <see cref="MicrophoneManager"/> and drained into the STT session on
///<c>RecordingState.Listening</c> entry. The Whisper Recording-state
///chunker warm-up window eats ~2 s post-hotkey; without this buffer, any word
///spoken just before or during that window is lost (the "second dictation
///≈ 2 s truncation" symptom).
///</summary>
/// <remarks>
///Decoupled from <see cref="MicrophoneManager"/> so the ring logic can be
///unit-tested without instantiating PortAudio. The manager wires
///<see cref="Write"/> into its <c>DataAvailable</c> handler;
///<see cref="DrainAndSeal"/> on hotkey-engage to hand the buffered bytes to
///<see cref="SttQueueClient.QueueFlush"/>.
///</remarks>
public sealed class PreListeningRing
{
    /// <summary>
    /// A fixed-size ring: the newest bytes overwrite the oldest, and _dataLen never goes above the
    /// capacity.
    /// </summary>
    private readonly byte[] _buffer;
    private readonly object _lock = new();
    private int _writePos;      // next byte slot to overwrite
    private int _dataLen;       // valid bytes currently in the ring (≤ capacity)
    private bool _sealed;

    public PreListeningRing(int capacityBytes)
    {
        if (capacityBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacityBytes), "Capacity must be positive.");
        _buffer = new byte[capacityBytes];
    }

    public int Capacity => _buffer.Length;
    public int Count
    {
        get { lock (_lock) return _dataLen; }
    }

    /// <summary>
    ///Append raw PCM bytes. Unsealed-only; drops silently once
    ///<see cref="DrainAndSeal"/> has fired (the flow is a one-shot per
    ///Hotkey → Recording-state transition).
    ///</summary>
    public WriteResult Write(ReadOnlySpan<byte> data)
    {
        // An empty write reports Written even when the ring is sealed.
        if (data.IsEmpty)
            return WriteResult.Written;

        lock (_lock)
        {
            if (_sealed)
                return WriteResult.Sealed;

            var cap = _buffer.Length;

            // Edge case: input larger than capacity — only the tail can be kept.
            if (data.Length >= cap)
            {
                // Only the last cap bytes are kept, laid out from slot 0, so the oldest byte sits
                // at index 0 and _writePos wraps back to 0.
                data[^cap..].CopyTo(_buffer);
                _writePos = 0;
                _dataLen = cap;
                return WriteResult.Written;
            }

            // Standard case: length < cap. Write may wrap around.
            var firstPart = Math.Min(data.Length, cap - _writePos);
            data[..firstPart].CopyTo(_buffer.AsSpan(_writePos));

            var secondPart = data.Length - firstPart;
            if (secondPart > 0)
                data[firstPart..].CopyTo(_buffer.AsSpan(0));

            _writePos = (_writePos + data.Length) % cap;
            // When the ring is full, older bytes were overwritten, so the count stays at cap.
            _dataLen = Math.Min(_dataLen + data.Length, cap);
            return WriteResult.Written;
        }
    }

    /// <summary>
    ///Drain the buffered bytes in chronological order (oldest → newest) and
    ///mark the ring sealed for the rest of this Hotkey cycle. The caller — in
    ///the canonical wiring this is <see cref="BrasaVik.Core.Microphone.MicrophoneManager"/>
    ///driven by HomeViewModel's delegate — is expected to forward the bytes
    ///to <see cref="SttQueueClient.QueueFlush"/> before unsealing via
    ///<see cref="Reset"/>.
    ///</summary>
    /// <param name="sink">Receives exactly one invocation with the drained bytes, unless the ring is empty. Invoked while the ring's lock is held.</param>
    public void DrainAndSeal(Action<ReadOnlyMemory<byte>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        byte[] drained;
        lock (_lock)
        {
            // The ring is sealed even when empty, so writes are refused until Reset.
            _sealed = true;

            if (_dataLen == 0)
                return;

            drained = new byte[_dataLen];
            var cap = _buffer.Length;
            // The oldest byte sits _dataLen slots behind the write position; with cap 10,
            // _writePos 3 and _dataLen 10, reading starts at 3.
            var start = (_writePos - _dataLen + cap) % cap;

            var first = Math.Min(_dataLen, cap - start);
            Buffer.BlockCopy(_buffer, start, drained, 0, first);

            var second = _dataLen - first;
            if (second > 0)
                Buffer.BlockCopy(_buffer, 0, drained, first, second);

            // DrainAndSeal consumes the ring (clears contents + seals). For
            // canonical MicrophoneManager Hotkey-cycle semantics — one drain per
            // cycle — no pre-roll bytes are retained across the seal.
            _writePos = 0;
            _dataLen = 0;

            // The sink runs while the lock is held, so it must not call back into this ring or
            // block for long.
            sink(drained);
        }
    }

    /// <summary>Unseal (call at the start of each new Hotkey cycle).</summary>
    public void Reset()
    {
        lock (_lock)
        {
            // Any bytes written before a drain are discarded here along with the seal.
            _writePos = 0;
            _dataLen = 0;
            _sealed = false;
        }
    }

    public enum WriteResult
    {
        Written,
        Sealed,
    }
}
