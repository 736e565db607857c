/*
 * Collects PCM buffers under one lock so other threads can check, read or clear them. A read
 * returns every buffer joined in arrival order, and Clear starts a new batch.
 */
namespace BrasaVik.Core.Pipeline;

public class AudioAccumulator
{
    private readonly List<byte[]> _buffers = new List<byte[]>();
    private readonly object _lock = new object();

    public bool HasData
    {
        get
        {
            lock (_lock)
            {
                return _buffers.Count > 0;
            }
        }
    }

    public void AddBuffer(ReadOnlyMemory<byte> pcmData)
    {
        lock (_lock)
        {
            // ToArray copies the bytes, so the stored data no longer depends on the caller's
            // buffer.
            _buffers.Add(pcmData.ToArray());
        }
    }

    public byte[] GetAccumulatedAudio()
    {
        lock (_lock)
        {
            if (_buffers.Count == 0)
            {
                return Array.Empty<byte>();
            }

            byte[] audio = new byte[_buffers.Sum(b => b.Length)];
            int offset = 0;
            foreach (byte[] buffer in _buffers)
            {
                Buffer.BlockCopy(buffer, 0, audio, offset, buffer.Length);
                offset += buffer.Length;
            }

            return audio;
        }
    }

    public TimeSpan GetAccumulatedDuration()
    {
        lock (_lock)
        {
            // Duration assumes 32000 bytes per second, so 64000 accumulated bytes give 2 seconds.
            return TimeSpan.FromSeconds(_buffers.Sum(b => b.Length) / 32000.0);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _buffers.Clear();
        }
    }
}
