using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="ISystemAudioCaptureService"/>: WASAPI loopback of the default
/// output device, delivered as 16 kHz mono 16-bit PCM like the microphone path.
/// </summary>
public sealed class WasapiLoopbackCaptureService : ISystemAudioCaptureService
{
    private const int TargetRate = 16000;
    private readonly ILogger<WasapiLoopbackCaptureService> _logger;
    private WasapiLoopbackCapture? _capture;
    private long _framesOut;
    private double _resamplePos;

    public WasapiLoopbackCaptureService(ILogger<WasapiLoopbackCaptureService> logger)
    {
        _logger = logger;
    }

    public bool IsAvailable => OperatingSystem.IsWindows();

    public event EventHandler<SystemAudioDataEventArgs>? AudioDataAvailable;

    public Task<bool> StartAsync(CancellationToken cancellationToken = default)
    {
        if (_capture is not null) return Task.FromResult(true);
        try
        {
            _capture = new WasapiLoopbackCapture();
            _framesOut = 0;
            _resamplePos = 0;
            _capture.DataAvailable += OnDataAvailable;
            _capture.StartRecording();
            _logger.LogInformation("System audio loopback started ({Format})", _capture.WaveFormat);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "System audio loopback could not start");
            Release();
            return Task.FromResult(false);
        }
    }

    public Task StopAsync()
    {
        Release();
        return Task.CompletedTask;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_capture is not { } capture || e.BytesRecorded == 0) return;
        var pcm = ToMono16k(e.Buffer.AsSpan(0, e.BytesRecorded), capture.WaveFormat);
        AudioDataAvailable?.Invoke(this, new SystemAudioDataEventArgs
        {
            Pcm = pcm,
            Timestamp = TimeSpan.FromSeconds((double)_framesOut / TargetRate),
        });
        _framesOut += pcm.Length / 2;
    }

    /// <summary>Loopback delivers the mix format (32-bit float, any rate and channel count): average the channels, then step through at the target rate.</summary>
    private byte[] ToMono16k(ReadOnlySpan<byte> buffer, WaveFormat format)
    {
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer);
        var channels = format.Channels;
        var frames = samples.Length / channels;
        var step = (double)format.SampleRate / TargetRate;
        var output = new List<byte>(frames * 2 * TargetRate / format.SampleRate + 4);
        for (; _resamplePos < frames; _resamplePos += step)
        {
            var frame = (int)_resamplePos;
            float sum = 0;
            for (var c = 0; c < channels; c++) sum += samples[frame * channels + c];
            var value = (short)Math.Clamp(sum / channels * short.MaxValue, short.MinValue, short.MaxValue);
            output.Add((byte)value);
            output.Add((byte)(value >> 8));
        }
        _resamplePos -= frames;
        return output.ToArray();
    }

    private void Release()
    {
        if (_capture is null) return;
        _capture.DataAvailable -= OnDataAvailable;
        try { _capture.StopRecording(); } catch { /* already stopped */ }
        _capture.Dispose();
        _capture = null;
    }

    public void Dispose() => Release();
}
