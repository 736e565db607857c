/*
 * Plays a WAV or Ogg Opus file through the default output device at 16 kHz mono. PlayFileAsync
 * decodes the whole file into a float array and installs it with a new generation number. It then
 * opens and starts a PortAudio output stream with retries, and returns a task that polls the
 * stream while playback lasts. PlaybackCallback copies samples from the shared array on
 * PortAudio's thread and, at the end of the data, hands completion to a thread-pool task.
 * Completion from the callback, the stream's finished callback or the poller goes through
 * FinishPlayback. FinishPlayback ignores stale generations and raises PlaybackCompleted at most
 * once per playback. CleanupStream performs teardown for Stop, Dispose and natural completion,
 * releasing the stream and the PortAudio hold.
 */
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;
using PortAudioSharp;
using Concentus;
using Concentus.Oggfile;

namespace BrasaVik.Core.Audio;

/// <summary>
/// PortAudio 출력 스트림을 사용한 오디오 재생 서비스.
/// OPUS(.ogg) 파일을 Concentus로 PCM 디코딩 → PortAudio 콜백으로 스피커 출력.
/// </summary>
public sealed class AudioPlaybackService : IAudioPlaybackService
{
    /// <summary>
    /// Used for both the Opus decoder and the output stream; WAV data is not resampled, so it plays
    /// at this rate too.
    /// </summary>
    private const int SampleRate = 16000;
    private const int Channels = 1;
    /// <summary>
    /// Counts retries after the first attempt, so up to three stream opens in total.
    /// </summary>
    private const int MaxRetries = 2;

    private readonly ILogger<AudioPlaybackService> _logger;
    private float[]? _pcmSamples;
    private int _playbackPosition;
    private PortAudioSharp.Stream? _outputStream;
    /// <summary>
    /// Guards _pcmSamples, _playbackPosition and _playGeneration, which the PortAudio callback
    /// reads on its own thread.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Serializes completion handling against the start of a new playback.
    /// </summary>
    private readonly object _finishLock = new();
    /// <summary>
    /// Incremented whenever new samples are installed; completion requests from an earlier playback are ignored.
    /// </summary>
    private int _playGeneration;
    private volatile bool _stopRequested;
    /// <summary>
    /// 1 while this instance holds a PortAudio.Initialize it must balance with one Terminate;
    /// swapping it to 0 atomically lets only one path terminate.
    /// </summary>
    private int _paHeldRef;
    public volatile bool IsPlaying;
    bool IAudioPlaybackService.IsPlaying => IsPlaying;
    private int _finishedGuard; // OnPlaybackFinished 다중 진입 방지

    public event Action? PlaybackCompleted;

    public AudioPlaybackService(ILogger<AudioPlaybackService> logger)
    {
        _logger = logger;
    }

    public Task PlayFileAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Playback file not found: {Path}", filePath);
            return Task.CompletedTask;
        }

        // 기존 재생 중이면 정리
        if (IsPlaying)
        {
            // The stop flag is set first so the old stream's callback writes silence and completes
            // while it is torn down.
            _stopRequested = true;
            CleanupStream();
        }

        // OPUS 또는 WAV → float PCM 디코딩
        float[] samples;
        try
        {
            var isWav = filePath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
            // Any extension other than .wav is decoded as Ogg Opus.
            samples = isWav ? DecodeWavToFloat(filePath) : DecodeOpusToFloat(filePath);
            if (samples.Length == 0)
            {
                // An empty decode returns without raising PlaybackCompleted.
                _logger.LogWarning("Decoded 0 samples from {Path}", filePath);
                return Task.CompletedTask;
            }

            int generation;
            // Taking _finishLock first means a FinishPlayback already running for the old playback
            // completes before the samples change, and one arriving later sees the new generation
            // and returns.
            lock (_finishLock)
            {
                lock (_lock)
                {
                    _pcmSamples = samples;
                    _playbackPosition = 0;
                    _stopRequested = false;
                    generation = ++_playGeneration;
                }

                // The guard is reset only after the new samples are in place; a late finish from
                // the old stream carries the old generation and is ignored.
                _finishedGuard = 0;
            }
            IsPlaying = true;

            // 출력 스트림 생성 및 시작 (log-and-retry on transient errors)
            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                var needsRetry = false;
                // Open and start happen under the process-wide PortAudio lock; the 200 ms pause
                // between attempts happens outside it.
                lock (PortAudioLock.Instance)
                {
                    PortAudioSharp.Stream? stream = null;
                    try
                    {
                        // 첫 시도에만 refcount 드리븐 ref-counted init
                        if (attempt == 0)
                        {
                            try { PortAudio.Initialize(); } catch { /* best-effort */ }
                            // Marked held even when Initialize threw, so cleanup still calls
                            // Terminate once.
                            Interlocked.Exchange(ref _paHeldRef, 1);
                        }

                        stream = OpenOutputStream();
                        // Reports only an unexpected end: a finish after Stop or cleanup is
                        // filtered out by IsPlaying or _stopRequested.
                        stream.SetFinishedCallback((userData) =>
                        {
                            if (IsPlaying && !_stopRequested)
                            {
                                _logger.LogWarning("PortAudio output stream finished unexpectedly (device interrupted?)");
                                // The generation captured before opening keeps a late finish from
                                // ending a newer playback.
                                _ = Task.Run(() => FinishPlayback(generation));
                            }
                        });
                        stream.Start();

                        // Stored only after Start succeeds, so cleanup never sees a stream that
                        // failed to start.
                        _outputStream = stream;
                        PortAudioInterop.RegisterOpenStream();
                    }
                    catch (Exception openEx)
                    {
                        // A partly opened stream is released here because it was never stored in
                        // _outputStream.
                        try { stream?.Stop(); } catch { }
                        try { stream?.Dispose(); } catch { }
                        try { if (stream != null) GC.SuppressFinalize(stream); } catch { }

                        // Only PortAudioException and InvalidOperationException are retried, and
                        // only while attempt < MaxRetries: failures on attempts 0 and 1 retry, a
                        // failure on attempt 2 is rethrown to the outer catch.
                        if (attempt < MaxRetries
                            && (openEx is PortAudioException || openEx is InvalidOperationException))
                        {
                            _logger.LogWarning(
                                "Output stream open failed (attempt {Attempt}/{Max}), reinitializing PortAudio",
                                attempt + 1, MaxRetries + 1);

                            try { PortAudio.Terminate(); } catch { }
                            // Not wrapped, so a failed reinitialize goes to the outer catch;
                            // _paHeldRef is still 1, so that catch terminates PortAudio.
                            PortAudio.Initialize();
                            needsRetry = true;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                if (!needsRetry) break;
                Thread.Sleep(200);
            }

            // e.g. 32000 samples / 16000 = 2.0 s.
            var durationSec = samples.Length / (float)SampleRate;
            _logger.LogDebug("Playback started: {Path} ({Duration:F1}s, {Samples} samples)",
                filePath, durationSec, samples.Length);

            // 50ms 폴링으로 IsActive 확인.
            return Task.Run(() =>
            {
                // The returned task ends once IsPlaying drops, a stop is requested, or the stream
                // turns inactive.
                while (IsPlaying && !_stopRequested)
                {
                    try
                    {
                        var s = _outputStream;
                        // Catches a device that stops the stream before the data runs out.
                        if (s != null && !s.IsActive && IsPlaying && !_stopRequested)
                        {
                            _logger.LogWarning("Output stream became inactive — triggering cleanup");
                            _ = Task.Run(() => FinishPlayback(generation));
                            break;
                        }
                    }
                    catch
                    {
                        // Any exception while reading the stream ends polling without starting
                        // cleanup.
                        break;
                    }
                    Thread.Sleep(50);
                }
            });
        }
        catch (Exception ex)
        {
            // Covers decode errors and the final open failure. The stream and the PortAudio hold
            // are released as in CleanupStream, and PlaybackCompleted is still raised.
            _logger.LogWarning(ex, "Playback failed: {Path}", filePath);
            IsPlaying = false;

            lock (PortAudioLock.Instance)
            {
                var s = Interlocked.Exchange(ref _outputStream, null);
                if (s != null)
                {
                    try { s.Stop(); } catch { }
                    try { s.Dispose(); } catch { }
                    try { GC.SuppressFinalize(s); } catch { }
                    PortAudioInterop.UnregisterOpenStream();
                }

                if (Interlocked.Exchange(ref _paHeldRef, 0) == 1)
                {
                    try { PortAudio.Terminate(); } catch { }
                }
            }

            PlaybackCompleted?.Invoke();
            return Task.CompletedTask;
        }
    }

    public void Stop()
    {
        // The flag is set before cleanup so the callback writes silence; Stop itself does not
        // raise PlaybackCompleted.
        _stopRequested = true;
        CleanupStream();
        _logger.LogDebug("Playback stopped");
    }

    public void Dispose()
    {
        Stop();
    }

    // --- 내부 구현 ---

    private StreamCallbackResult PlaybackCallback(
        nint input, nint output, uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags, nint userData)
    {
        // Runs on PortAudio's audio thread; shared state is read under _lock, copying happens
        // outside it, and the advanced position is written back under _lock.
        var count = (int)frameCount;
        float[]? samples;
        int pos;
        int generation;

        lock (_lock)
        {
            samples = _pcmSamples;
            pos = _playbackPosition;
            generation = _playGeneration;
        }

        // Null samples means cleanup already ran; a full buffer of silence is written and the
        // stream completes.
        if (samples == null || _stopRequested)
        {
            // 묵음
            Marshal.Copy(new float[count], 0, output, count);
            return StreamCallbackResult.Complete;
        }

        // e.g. count 800 with 300 samples left: 300 are copied, the remaining 500 floats are
        // zeroed starting 1200 bytes into the buffer, and playback finishes.
        var remaining = samples.Length - pos;
        var toCopy = Math.Min(count, remaining);

        // 샘플 데이터 복사
        Marshal.Copy(samples, pos, output, toCopy);

        // 부족한 부분 묵음
        if (toCopy < count)
        {
            var silence = new float[count - toCopy];
            Marshal.Copy(silence, 0, output + toCopy * sizeof(float), count - toCopy);
        }

        lock (_lock)
        {
            _playbackPosition = pos + toCopy;
        }

        // 재생 완료 체크 (lock 내부와 분리 — 콜백 스레드에서 예외 전파 방지)
        if (toCopy < count)
        {
            // PortAudio 콜백 스레드에서 직접 정지하면 데드락 발생 가능하므로 별도 스레드 실행
            _ = Task.Run(() => FinishPlayback(generation));
            return StreamCallbackResult.Complete;
        }

        return StreamCallbackResult.Continue;
    }

    private void OnPlaybackFinished()
    {
        // Only the first caller per playback proceeds; PlayFileAsync resets the guard when it
        // installs new samples.
        if (Interlocked.CompareExchange(ref _finishedGuard, 1, 0) != 0) return;

        CleanupStream();
        _logger.LogDebug("Playback completed (natural end)");
        PlaybackCompleted?.Invoke();
    }

    /// <summary>
    /// Runs the shared completion only while the given playback is still the current one.
    /// </summary>
    private void FinishPlayback(int generation)
    {
        // OnPlaybackFinished, and therefore the PlaybackCompleted handlers, runs while _finishLock
        // is held, so PlayFileAsync on another thread waits until they return.
        lock (_finishLock)
        {
            if (generation != _playGeneration) return;
            OnPlaybackFinished();
        }
    }

    private PortAudioSharp.Stream OpenOutputStream()
    {
        // Always the current default output device; a negative index means there is none.
        var deviceIndex = PortAudio.DefaultOutputDevice;
        if (deviceIndex < 0)
            throw new InvalidOperationException("No default output device found");

        if (!AudioDeviceNaming.TryGetDeviceInfo(deviceIndex, out var info))
            throw new InvalidOperationException($"Failed to get output device info for index {deviceIndex}");

        var parameters = new StreamParameters
        {
            device = deviceIndex,
            channelCount = Channels,
            sampleFormat = SampleFormat.Float32,
            suggestedLatency = info.defaultLowOutputLatency,
            hostApiSpecificStreamInfo = IntPtr.Zero,
        };

        // 800 frames at 16000 Hz is 50 ms per callback.
        var initialFrames = 800u; // 50ms

        return new PortAudioSharp.Stream(
            inParams: null,
            outParams: parameters,
            sampleRate: SampleRate,
            framesPerBuffer: initialFrames,
            streamFlags: StreamFlags.NoFlag,
            callback: PlaybackCallback,
            userData: IntPtr.Zero
        );
    }

    private void CleanupStream()
    {
        lock (_lock)
        {
            // Clearing the samples makes any further callback write silence and return Complete.
            _pcmSamples = null;
            _playbackPosition = 0;
        }

        IsPlaying = false;

        lock (PortAudioLock.Instance)
        {
            var s = Interlocked.Exchange(ref _outputStream, null);
            if (s != null)
            {
                try { s.Stop(); } catch { }
                try { s.Dispose(); } catch { }
                try { GC.SuppressFinalize(s); } catch { }
                PortAudioInterop.UnregisterOpenStream();
            }

            if (Interlocked.Exchange(ref _paHeldRef, 0) == 1)
            {
                try { PortAudio.Terminate(); } catch { }
            }
        }
    }

    /// <summary>
    /// 16-bit PCM WAV 파일을 Float32 PCM으로 디코딩.
    /// </summary>
    private float[] DecodeWavToFloat(string wavPath)
    {
        var bytes = File.ReadAllBytes(wavPath);
        // 44 bytes is the size of a canonical WAV header; shorter files decode to nothing.
        if (bytes.Length < 44) return Array.Empty<float>();

        // RIFF 헤더(12바이트) 이후 "fmt " 청크는 건너뛰고 "data" 청크를 찾는다
        var dataStart = -1;
        var dataSize = 0;

        // Scans byte by byte after the RIFF header. A "fmt " chunk is jumped over: at offset 12
        // with size 16, offset becomes 35 and the loop's increment lands on 36, the next chunk
        // header. Other chunks are scanned through until "data".
        for (var offset = 12; offset < bytes.Length - 8; offset++)
        {
            if (bytes[offset] == 'f' && bytes[offset + 1] == 'm' && bytes[offset + 2] == 't' && bytes[offset + 3] == ' ')
            {
                var chunkSize = BitConverter.ToInt32(bytes, offset + 4);
                offset += 8 + chunkSize - 1;
            }
            else if (bytes[offset] == 'd' && bytes[offset + 1] == 'a' && bytes[offset + 2] == 't' && bytes[offset + 3] == 'a')
            {
                dataSize = BitConverter.ToInt32(bytes, offset + 4);
                dataStart = offset + 8;
                break;
            }
        }

        if (dataStart < 0 || dataSize <= 0) return Array.Empty<float>();

        // Limited by both the declared size and the bytes actually present, e.g. dataSize 1000
        // with 600 bytes after dataStart gives 300 samples. Channel count and rate from "fmt " are
        // not read, so every 16-bit value is one sample.
        var totalSamples = Math.Min(dataSize / sizeof(short), (bytes.Length - dataStart) / sizeof(short));
        var floats = new float[totalSamples];
        for (var i = 0; i < totalSamples; i++)
        {
            // e.g. 16384 / 32768 = 0.5, and -32768 maps to -1.
            floats[i] = BitConverter.ToInt16(bytes, dataStart + i * sizeof(short)) / 32768f;
        }
        return floats;
    }

    private float[] DecodeOpusToFloat(string oggPath)
    {
        using var stream = new FileStream(oggPath, FileMode.Open, FileAccess.Read);
        // The decoder is set to the playback rate and channel count, so decoded packets need no
        // conversion beyond scaling.
        using var decoder = OpusCodecFactory.CreateDecoder(SampleRate, Channels, null);
        var opusStream = new OpusOggReadStream(decoder, stream);

        var allSamples = new List<float>();
        while (opusStream.HasNextPacket)
        {
            var packet = opusStream.DecodeNextPacket();
            if (packet != null)
            {
                for (var i = 0; i < packet.Length; i++)
                    allSamples.Add(packet[i] / 32768f);
            }
        }

        return allSamples.ToArray();
    }
}
