using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;
using PortAudioSharp;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Short synthesized cues (sine notes with a soft attack and release) played on the default output device through PortAudio.
/// Each Play* returns at once; the cue plays on a pool thread.
/// </summary>
public sealed class PortAudioSoundEffectService : ISoundEffectService, IDisposable
{
    private const int SampleRate = 44100;
    private readonly ILogger<PortAudioSoundEffectService> _logger;
    private bool _initialized;
    private volatile bool _disposed;

    private static readonly float[] Start = Notes(0.25f, (660, 70), (880, 90));
    private static readonly float[] StartQuiet = Notes(0.1f, (660, 70), (880, 90));
    private static readonly float[] Stop = Notes(0.25f, (880, 70), (660, 90));
    private static readonly float[] Cancel = Notes(0.25f, (440, 80), (330, 120));
    private static readonly float[] Command = Notes(0.25f, (784, 50), (988, 50), (1175, 80));
    private static readonly float[] Error = Notes(0.3f, (220, 120), (0, 60), (220, 160));

    public PortAudioSoundEffectService(ILogger<PortAudioSoundEffectService> logger) => _logger = logger;

    public void PlayStart() => Play(Start);
    public void PlayStartQuiet() => Play(StartQuiet);
    public void PlayStop() => Play(Stop);
    public void PlayCancel() => Play(Cancel);
    public void PlayCommand() => Play(Command);
    public void PlayError() => Play(Error);

    /// <summary>Mono float samples for a run of notes; frequency 0 is a rest.</summary>
    private static float[] Notes(float gain, params (int Hz, int Ms)[] notes)
    {
        var samples = new List<float>();
        foreach (var (hz, ms) in notes)
        {
            int n = SampleRate * ms / 1000, ramp = SampleRate / 200;
            for (var i = 0; i < n; i++)
                samples.Add(hz == 0 ? 0 : gain * MathF.Sin(2 * MathF.PI * hz * i / SampleRate) * Math.Min(1f, Math.Min(i, n - i) / (float)ramp));
        }
        return samples.ToArray();
    }

    private void Play(float[] cue) => ThreadPool.QueueUserWorkItem(_ =>
    {
        if (_disposed) return;
        PortAudioSharp.Stream? stream = null;
        using var done = new ManualResetEventSlim();
        try
        {
            lock (PortAudioInterop.SyncRoot)
            {
                if (!_initialized) { PortAudio.Initialize(); _initialized = true; }
                var device = PortAudio.DefaultOutputDevice;
                if (device < 0) throw new InvalidOperationException("No PortAudio output device");
                var pos = 0;
                stream = new PortAudioSharp.Stream(null, new StreamParameters
                    {
                        device = device, channelCount = 1, sampleFormat = SampleFormat.Float32,
                        suggestedLatency = PortAudio.GetDeviceInfo(device).defaultLowOutputLatency,
                    }, SampleRate, 0, StreamFlags.NoFlag,
                    (IntPtr input, IntPtr output, uint frames, ref StreamCallbackTimeInfo time, StreamCallbackFlags flags, IntPtr user) =>
                    {
                        var count = Math.Min((int)frames, cue.Length - pos);
                        Marshal.Copy(cue, pos, output, count);
                        if (count < frames) Marshal.Copy(new float[frames - count], 0, output + count * sizeof(float), (int)frames - count);
                        pos += count;
                        return pos >= cue.Length ? StreamCallbackResult.Complete : StreamCallbackResult.Continue;
                    }, IntPtr.Zero);
                stream.SetFinishedCallback(_ => done.Set());
                stream.Start();
                PortAudioInterop.RegisterOpenStream();
            }
            done.Wait(TimeSpan.FromSeconds(cue.Length / (double)SampleRate + 2));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sound cue playback failed");
        }
        finally
        {
            if (stream is not null)
                lock (PortAudioInterop.SyncRoot)
                {
                    try { stream.Stop(); } catch (PortAudioException) { }
                    stream.Dispose();
                    PortAudioInterop.UnregisterOpenStream();
                }
        }
    });

    public void Dispose() => _disposed = true;
}
