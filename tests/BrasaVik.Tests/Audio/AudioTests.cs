using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Audio;
using Concentus;
using Concentus.Oggfile;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Audio;

/// <summary>
/// Points ALSA at the microphone stand-in (stubs/alsa/asound.conf) before PortAudio starts, and feeds its
/// FIFO at real-time pace (16 kHz mono S16_LE): queued speech, otherwise silence. Tests that capture from
/// the microphone join the "AlsaMic" collection so they share the one stand-in and run one at a time.
/// </summary>
[CollectionDefinition("AlsaMic")]
public sealed class AlsaMicCollection : ICollectionFixture<AlsaMicFixture>;

public sealed class AlsaMicFixture : IDisposable
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int mkfifo(string path, uint mode);

    private const int Chunk = 3200; // 100 ms
    private static readonly ConcurrentQueue<byte[]> Queue = new();
    private static readonly string SharedDir = Directory.CreateTempSubdirectory("brasavik-audio").FullName;
    private static FileStream? _fifo;

    public string Dir => SharedDir;

    // ALSA reads its configuration once per process, so the stand-in is set up when the test assembly loads,
    // before any test (a UI page too) can start PortAudio.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartMicrophone()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs/alsa/asound.conf"))) repo = Path.GetDirectoryName(repo)!;
        var fifo = Path.Combine(SharedDir, "mic.raw");
        if (mkfifo(fifo, 0x180) != 0) return;
        setenv("ALSA_CONFIG_PATH", "/usr/share/alsa/alsa.conf:" + Path.Combine(repo, "stubs/alsa/asound.conf"), 1);
        setenv("BRASAVIK_MIC_RAW", fifo, 1);
        _fifo = new FileStream(fifo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        new Thread(Feed) { IsBackground = true }.Start();
    }

    /// <summary>espeak-ng speech as raw 16 kHz mono PCM16.</summary>
    public static byte[] Speech(string text)
    {
        var raw = Path.GetTempFileName();
        var p = Process.Start("bash", ["-c", $"espeak-ng --stdout \"{text}\" | sox -t wav - -r 16000 -c 1 -b 16 -e signed-integer -t raw {raw}"]);
        p.WaitForExit();
        var pcm = File.ReadAllBytes(raw);
        File.Delete(raw);
        Assert.True(pcm.Length > 16000, "espeak-ng/sox produced no speech");
        return pcm;
    }

    public void Speak(byte[] pcm)
    {
        for (var i = 0; i < pcm.Length; i += Chunk)
        {
            var c = new byte[Chunk];
            Array.Copy(pcm, i, c, 0, Math.Min(Chunk, pcm.Length - i));
            Queue.Enqueue(c);
        }
    }

    private static void Feed()
    {
        var silence = new byte[Chunk];
        while (true)
        {
            _fifo!.Write(Queue.TryDequeue(out var c) ? c : silence);
            _fifo.Flush();
            Thread.Sleep(100);
        }
    }

    public void Dispose() => Queue.Clear();
}

[Collection("AlsaMic")]
public class AudioTests(AlsaMicFixture mic)
{
    private sealed class Paths(string dir) : IStoragePathResolver
    {
        public string RecordingsDirectory => dir;
        public string ModelsDirectory => dir;
        public string AppDataDirectory => dir;
        public string ResolveRecordingPath(string relativePath) => Path.Combine(dir, relativePath);
        public void Reload(StorageSettings storage) { }
        public string ValidatePath(string path) => path;
    }

    // RMS per window of `window` samples, over 16-bit little-endian PCM.
    private static double[] Envelope(short[] s, int window) =>
        Enumerable.Range(0, s.Length / window)
            .Select(w => Math.Sqrt(s.Skip(w * window).Take(window).Average(x => (double)x * x)) / 32768).ToArray();

    private static short[] Samples(byte[] pcm) => MemoryMarshal.Cast<byte, short>(pcm).ToArray();

    [Fact]
    public async Task Capture_delivers_spoken_phrase_with_speech_energy()
    {
        var speech = AlsaMicFixture.Speech("Please write down this short dictation test.");
        var expectedLoud = Envelope(Samples(speech), 1600).Count(r => r > 0.05);
        var captured = new List<byte>();
        float maxLevel = 0;
        using var capture = new AudioCaptureService(NullLogger<AudioCaptureService>.Instance,
            new PortAudioCaptureDriver(NullLogger<PortAudioCaptureDriver>.Instance));
        capture.AudioDataAvailable += (_, e) => { lock (captured) captured.AddRange(e.PcmData.ToArray()); };
        capture.AudioLevelChanged += (_, e) => maxLevel = Math.Max(maxLevel, e.Level);

        await capture.StartCaptureAsync("default"); // the Id the enumeration lists for the stand-in
        Assert.True(capture.IsCapturing);
        await Assert.ThrowsAsync<InvalidOperationException>(() => capture.StartCaptureAsync());
        mic.Speak(speech);
        int Loud() { lock (captured) return Envelope(Samples(captured.ToArray()), 1600).Count(r => r > 0.05); }
        var sw = Stopwatch.StartNew();
        while (Loud() < expectedLoud * 0.8 && sw.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(200);
        await capture.StopCaptureAsync();

        Assert.False(capture.IsCapturing);
        Assert.InRange(Loud(), (int)(expectedLoud * 0.8), expectedLoud + 2);
        Assert.True(maxLevel > 0.05f, $"level peaked at {maxLevel}");
    }

    private sealed class Wake : ISleepWakeNotifier
    {
        public event EventHandler? SystemWoke;
        public event EventHandler? SystemWillSleep;
        public event EventHandler? ScreenLocked;
        public event EventHandler? ScreenUnlocked;
        public void Raise() => SystemWoke?.Invoke(this, EventArgs.Empty);
    }

    [Fact]
    public async Task Capture_reopens_the_stream_after_wake_and_keeps_time()
    {
        var wake = new Wake();
        var stamps = new List<TimeSpan>();
        var loud = 0;
        using var capture = new AudioCaptureService(NullLogger<AudioCaptureService>.Instance,
            new PortAudioCaptureDriver(NullLogger<PortAudioCaptureDriver>.Instance, sleepWakeNotifier: wake));
        capture.AudioDataAvailable += (_, e) =>
        {
            lock (stamps) { stamps.Add(e.Timestamp); loud += Envelope(Samples(e.PcmData.ToArray()), 1600).Count(r => r > 0.05); }
        };
        await capture.StartCaptureAsync();
        await Task.Delay(500);
        wake.Raise();
        mic.Speak(AlsaMicFixture.Speech("Still listening after the wake."));
        var sw = Stopwatch.StartNew();
        while (Volatile.Read(ref loud) < 5 && sw.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(200);
        await capture.StopCaptureAsync();

        Assert.True(loud >= 5, $"only {loud} loud windows after the wake");
        lock (stamps) Assert.True(stamps.Zip(stamps.Skip(1)).All(p => p.Second > p.First), "timestamps went back");
    }

    private sealed class Receiver : IPipelineAudioReceiver
    {
        public byte[] Seed = [];
        public readonly List<byte> Received = new();
        public bool Ended;
        public void SeedAudio(ReadOnlySpan<byte> pcm) => Seed = pcm.ToArray();
        public void ReceiveAudio(ReadOnlySpan<byte> pcm) { lock (Received) Received.AddRange(pcm.ToArray()); }
        public void EndSubscription() => Ended = true;
    }

    [Fact]
    public async Task Hub_seeds_a_late_pipeline_subscription_with_the_speech_already_spoken()
    {
        using var hub = new MicCaptureHub(new AudioCaptureService(NullLogger<AudioCaptureService>.Instance,
            new PortAudioCaptureDriver(NullLogger<PortAudioCaptureDriver>.Instance)), NullLogger<MicCaptureHub>.Instance);
        var loud = 0;
        hub.MicDataAvailable += (_, e) => Interlocked.Add(ref loud, Envelope(Samples(e.PcmData.ToArray()), 1600).Count(r => r > 0.05));
        await hub.StartAsync();
        mic.Speak(AlsaMicFixture.Speech("Remind me to call the office."));
        var sw = Stopwatch.StartNew();
        while (Volatile.Read(ref loud) < 3 && sw.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);

        var receiver = new Receiver();
        hub.BeginPipelineSubscription(receiver);
        Assert.True(hub.HasActivePipelineSubscription);
        await Task.Delay(500);
        hub.EndPipelineSubscription();
        await hub.StopAsync();

        Assert.InRange(receiver.Seed.Length, 3200, 32000);
        Assert.Contains(Envelope(Samples(receiver.Seed), 1600), r => r > 0.05);
        lock (receiver.Received) Assert.True(receiver.Received.Count >= 3200, $"{receiver.Received.Count} bytes after the seed");
        Assert.True(receiver.Ended);
        Assert.False(hub.IsActive);
    }

    [Fact]
    public async Task Recording_saves_as_ogg_opus_and_reads_back()
    {
        var speech = AlsaMicFixture.Speech("The meeting starts at nine tomorrow.");
        var rel = new AudioRecordingSaver(new Paths(mic.Dir), NullLogger<AudioRecordingSaver>.Instance).Save(Guid.NewGuid(), speech);
        var path = Path.Combine(mic.Dir, rel!);
        var file = File.ReadAllBytes(path);
        Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(file, 0, 4));

        var decoded = new List<short>();
        using (var fs = File.OpenRead(path))
        using (var decoder = OpusCodecFactory.CreateDecoder(16000, 1))
        {
            var reader = new OpusOggReadStream(decoder, fs);
            while (reader.HasNextPacket) decoded.AddRange(reader.DecodeNextPacket() ?? []);
        }
        var original = Samples(speech);
        Assert.InRange(decoded.Count, original.Length - 320, original.Length + 960);

        // The loudness envelope survives the codec (the saver normalizes, so compare shape, not level).
        var a = Envelope(original, 320);
        var b = Envelope(decoded.ToArray(), 320).Take(a.Length).ToArray();
        double ma = a.Average(), mb = b.Average();
        var corr = a.Zip(b).Sum(p => (p.First - ma) * (p.Second - mb))
                   / Math.Sqrt(a.Sum(x => (x - ma) * (x - ma)) * b.Sum(x => (x - mb) * (x - mb)));
        Assert.True(corr > 0.9, $"envelope correlation {corr:F3}");

        using var playback = new AudioPlaybackService(NullLogger<AudioPlaybackService>.Instance);
        var done = new TaskCompletionSource();
        playback.PlaybackCompleted += () => done.TrySetResult();
        await playback.PlayFileAsync(path);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(playback.IsPlaying);
    }

    [Fact]
    public void Filter_pipeline_with_default_settings_runs_the_lowpass()
    {
        using var pipeline = new AudioFilterPipeline(new BrasaVik.Tests.Asr.FakeSettings(new AppSettings()), NullLogger<AudioFilterPipeline>.Instance,
            new DeepFilterModelManager(new Paths(mic.Dir), NullLogger<DeepFilterModelManager>.Instance), NullLogger<DeepFilterNetFilter>.Instance, []);
        pipeline.Initialize(16000);
        var tone = Enumerable.Range(0, 16000).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 7900 * i / 16000f)).ToArray();

        pipeline.ProcessInPlace(tone, tone.Length);

        var energy = tone.Skip(1600).Average(x => x * x);
        Assert.True(energy < 0.125 / 10, $"mean square {energy}");
    }

    [Fact]
    public async Task Enumeration_lists_the_stand_in_microphone()
    {
        using var enumerator = new PortAudioDeviceEnumerator(NullLogger<PortAudioDeviceEnumerator>.Instance);
        var devices = await enumerator.GetInputDevicesAsync();
        Assert.Contains(devices, d => d is { Id: "default", Name: "default", IsDefault: true });
        Assert.Equal("default", (await enumerator.GetDefaultInputDeviceAsync())?.Name);
    }
}
