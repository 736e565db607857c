using System.Buffers;
using System.Threading.Channels;

namespace BrasaVik.Core.Recording;

/// <summary>
/// Per-track spool for a live meeting. Mic and system audio are written to two temporary PCM
/// files, one per track, in a private folder under the temp directory. The files are removed
/// on dispose.
///
/// Capture callbacks deliver audio frames on their own threads. Those frames go into a bounded
/// channel that one background task drains into the track files. When a producer outruns the
/// queue, the frame is dropped and the buffer is marked truncated. The capture callback is
/// never blocked. Frame arrays are rented from <see cref="ArrayPool{T}.Shared"/> and returned
/// once written.
/// </summary>
public sealed class MeetingTrackBuffer : IDisposable
{
    /// <summary>Pooled buffer returned to <see cref="ArrayPool{T}.Shared"/> by the writer task.</summary>
    private readonly record struct Frame(Track Track, byte[]? Buffer, int Length, TaskCompletionSource? Flush = null);

    private enum Track
    {
        Mic,
        System,
    }

    private readonly Channel<Frame> _channel;
    private readonly Task _writerTask;
    private readonly string _micPath;
    private readonly string _systemPath;
    private readonly FileStream _micStream;
    private readonly FileStream _systemStream;
    /// <summary>
    /// Written by capture threads and the writer task, read by any caller; volatile makes each flag
    /// set visible at once without a lock.
    /// </summary>
    private volatile bool _truncated;
    private bool _disposed;

    public MeetingTrackBuffer(int queueCapacity = 256)
    {
        if (queueCapacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(queueCapacity), "Queue capacity must be at least 1.");
        }

        // The folder is shared by all buffers, and the per-instance GUID in the file names keeps
        // concurrent meetings apart.
        var directory = Path.Combine(Path.GetTempPath(), "brasavik-meeting");
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Restrict the folder to its owner so other local users cannot read captured
                // audio; this throws when the folder belongs to another user or the file system
                // has no Unix modes, and then a fresh owner-only folder is used instead.
                File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch
            {
                directory = Directory.CreateTempSubdirectory("brasavik-meeting-").FullName;
            }
        }

        var id = Guid.NewGuid().ToString("N");
        _micPath = Path.Combine(directory, "mic-" + id + ".pcm");
        _systemPath = Path.Combine(directory, "system-" + id + ".pcm");
        // FileShare.Read lets the snapshot readers open the same file while this stream keeps
        // writing.
        _micStream = new FileStream(_micPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        _systemStream = new FileStream(_systemPath, FileMode.Create, FileAccess.Write, FileShare.Read);

        // Wait mode makes TryWrite return false when the queue is full instead of dropping another
        // frame, so Append is what decides to drop the incoming frame and set the truncated flag.
        _channel = Channel.CreateBounded<Frame>(new BoundedChannelOptions(queueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
        });
        // The writer starts before any Append can run, so frames queued from the first callback
        // are drained.
        _writerTask = Task.Run(WriterLoopAsync);
    }

    /// <summary>True when the producer outran the bounded queue and audio was dropped.</summary>
    public bool Truncated => _truncated;

    internal string MicTempPath => _micPath;

    internal string SystemTempPath => _systemPath;

    public void AppendMic(ReadOnlySpan<byte> pcm) => Append(Track.Mic, pcm);

    public void AppendSystem(ReadOnlySpan<byte> pcm) => Append(Track.System, pcm);

    private void Append(Track track, ReadOnlySpan<byte> pcm)
    {
        // Empty spans are skipped, so each queued frame has a positive length and pool rents are
        // never zero-sized.
        if (_disposed || pcm.IsEmpty)
        {
            return;
        }

        // Rent can return an array longer than asked, e.g. 4096 bytes for 3000; the frame carries
        // pcm.Length so only the copied bytes are written.
        var buffer = ArrayPool<byte>.Shared.Rent(pcm.Length);
        pcm.CopyTo(buffer);

        // TryWrite fails when the bounded queue is full or the channel has been
        // completed. The buffer was not handed off then, so it goes back to the
        // pool and the recording is marked truncated instead of blocking the
        // capture callback.
        if (!_channel.Writer.TryWrite(new Frame(track, buffer, pcm.Length)))
        {
            ArrayPool<byte>.Shared.Return(buffer);
            _truncated = true;
        }
    }

    private async Task WriterLoopAsync()
    {
        var reader = _channel.Reader;
        try
        {
            while (true)
            {
                // Drain everything queued before awaiting again, so one wake-up writes a burst of
                // frames.
                while (reader.TryRead(out var frame))
                {
                    // A flush marker has no audio. It shares the queue with audio frames, so it
                    // comes after every frame queued before it, and both streams are flushed at
                    // that point.
                    if (frame.Flush is not null)
                    {
                        try
                        {
                            await _micStream.FlushAsync().ConfigureAwait(false);
                            await _systemStream.FlushAsync().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            _truncated = true;
                        }
                        finally
                        {
                            // The waiter is always released, even when the flush failed, so
                            // FlushAsync cannot hang; the failure shows only through Truncated.
                            frame.Flush.TrySetResult();
                        }
                        continue;
                    }
                    try
                    {
                        if (frame.Buffer is not null && frame.Length > 0)
                        {
                            var stream = frame.Track == Track.Mic ? _micStream : _systemStream;
                            await stream.WriteAsync(frame.Buffer.AsMemory(0, frame.Length)).ConfigureAwait(false);
                        }
                    }
                    catch (Exception)
                    {
                        // A failed write loses that frame only; the loop keeps going so later
                        // audio is still saved.
                        _truncated = true;
                    }
                    finally
                    {
                        if (frame.Buffer is not null)
                        {
                            ArrayPool<byte>.Shared.Return(frame.Buffer);
                        }
                    }
                }

                // Returns false only once the channel is completed and empty, which ends the loop
                // after Dispose.
                if (!await reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    break;
                }
            }
        }
        catch (Exception)
        {
            _truncated = true;
            // Completing the writer after an unexpected fault makes later Appends fail TryWrite
            // and count as truncation instead of filling a queue no one drains.
            _channel.Writer.TryComplete();
        }
        finally
        {
            // Drain any frames still queued so pooled buffers are returned and
            // pending flush waiters are released.
            while (_channel.Reader.TryRead(out var leftover))
            {
                if (leftover.Buffer is not null)
                {
                    ArrayPool<byte>.Shared.Return(leftover.Buffer);
                }
                leftover.Flush?.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Wait until every frame written before this call has been written to the
    /// per-track files. Also flushes the underlying file streams so other
    /// readers on the same path see the data.
    /// </summary>
    public async Task FlushAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Continuations run asynchronously so the writer task that calls TrySetResult does not run
        // the caller's code inline and stall the drain.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // WriteAsync waits for room rather than dropping the marker, so a flush request is
            // never lost to a full queue.
            await _channel.Writer.WriteAsync(new Frame(Track.Mic, null, 0, tcs)).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // A completed channel means the buffer is being disposed; nothing more will be
            // written, so there is nothing to wait for.
            return;
        }

        await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Flush and read back the mic track written so far. The file stays open, so
    /// capture keeps appending after the snapshot.
    /// </summary>
    public async Task<byte[]> SnapshotMicAsync()
    {
        await FlushAsync().ConfigureAwait(false);
        return ReadAllBytes(_micPath);
    }

    public async Task<byte[]> SnapshotSystemAsync()
    {
        await FlushAsync().ConfigureAwait(false);
        return ReadAllBytes(_systemPath);
    }

    private static byte[] ReadAllBytes(string path)
    {
        try
        {
            // FileShare.ReadWrite is needed because the writer's stream still holds the file open
            // for writing.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var copy = new MemoryStream();
            source.CopyTo(copy);
            return copy.ToArray();
        }
        catch (FileNotFoundException)
        {
            // A missing file reads as no audio rather than an error.
            return Array.Empty<byte>();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before completing the channel so new Appends and flushes return early instead of
        // racing the shutdown.
        _disposed = true;
        _channel.Writer.TryComplete();

        // Bounded wait for the final drain. Keep it finite (5 s) so the UI thread
        // calling Dispose does not hang on a stuck disk.
        try
        {
            // If the wait times out the writer may still be running; the streams below are then
            // disposed under it, and its failures only mark truncation.
            _writerTask.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // best-effort
        }

        // In case the writer task timed out before draining, return any
        // leftover buffers now so we do not leak pool entries.
        while (_channel.Reader.TryRead(out var leftover))
        {
            if (leftover.Buffer is not null)
            {
                ArrayPool<byte>.Shared.Return(leftover.Buffer);
            }
            // Releases flush waiters queued after the writer stopped, so no FlushAsync caller
            // hangs.
            leftover.Flush?.TrySetResult();
        }

        try
        {
            _micStream.Dispose();
        }
        catch
        {
            // best-effort
        }

        try
        {
            _systemStream.Dispose();
        }
        catch
        {
            // best-effort
        }

        // Deleted only after both streams are closed, since an open handle can block deletion on
        // Windows.
        TryDelete(_micPath);
        TryDelete(_systemPath);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort
        }
    }
}
