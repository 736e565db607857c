using System.Diagnostics;
using System.Runtime.CompilerServices;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Tests.Asr;

sealed class FakeSettings(AppSettings settings) : ISettingsService
{
    public Task<AppSettings> LoadAsync() => Task.FromResult(settings);
    public AppSettings LoadSync() => settings;
    /// <summary>
    /// Saves are no-ops. Changes are seen only because LoadAsync and LoadSync hand back the same
    /// AppSettings instance the test mutates.
    /// </summary>
    public Task SaveAsync(AppSettings s, string savedBy = "System", SettingsChangeKind changeKind = SettingsChangeKind.All, [CallerMemberName] string caller = "") => Task.CompletedTask;
    public void SaveSync(AppSettings s, string savedBy = "System", SettingsChangeKind changeKind = SettingsChangeKind.All, [CallerMemberName] string caller = "") { }
    /// <summary>
    /// SettingsChanged is never raised, and subscriptions are dropped.
    /// </summary>
    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged { add { } remove { } }
}

/// <summary>
/// Writes go into the caller's dictionary, so a test holding it can read or seed credentials
/// directly.
/// </summary>
sealed class FakeCredentials(Dictionary<string, string> values) : ISecureCredentialStore
{
    public Task<string?> GetCredentialAsync(string key) => Task.FromResult(values.GetValueOrDefault(key));
    public Task SetCredentialAsync(string key, string value) { values[key] = value; return Task.CompletedTask; }
    public Task DeleteCredentialAsync(string key) { values.Remove(key); return Task.CompletedTask; }
}

sealed class TempPaths : IStoragePathResolver, IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary directory. Dispose deletes it with everything under it.
    /// </summary>
    public string AppDataDirectory { get; } = Directory.CreateTempSubdirectory("brasavik-asr-").FullName;
    public string ModelsDirectory => Path.Combine(AppDataDirectory, "models");
    public string RecordingsDirectory => Path.Combine(AppDataDirectory, "recordings");
    public string ResolveRecordingPath(string relativePath) => Path.Combine(RecordingsDirectory, relativePath);
    public void Reload(StorageSettings storage) { }
    public string ValidatePath(string path) => path;
    public void Dispose() => Directory.Delete(AppDataDirectory, recursive: true);
}

sealed class CpuPlatform : IAudioPlatformConfig
{
    public int VadFrameSize => 512;
    public bool VadLstmResetEnabled => false;
    public string[] WhisperRuntimeOrder => ["Cpu"];
}

static class AsrFixtures
{
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "BrasaVik.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static void Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        // Stderr is drained before WaitForExit, so a child that fills the pipe cannot stall
        // waiting on a reader.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {args}: {err}");
    }

    /// <summary>A tiny random-weight ggml Whisper model from stubs/whisper-model.</summary>
    public static void WriteTinyWhisperModel(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Run("python3", $"\"{Path.Combine(RepoRoot(), "stubs", "whisper-model", "make-tiny-model.py")}\" \"{path}\"");
    }

    /// <summary>Speaks the phrase with espeak-ng, resamples to a 16 kHz mono 16-bit WAV and returns its PCM data.</summary>
    public static byte[] SpokenPcm(string phrase, string dir)
    {
        var spoken = Path.Combine(dir, "spoken.wav");
        var wav = Path.Combine(dir, "spoken16k.wav");
        Run("espeak-ng", $"-w \"{spoken}\" \"{phrase}\"");
        // sox converts to 16000 Hz, 1 channel and 16 bits.
        Run("sox", $"\"{spoken}\" -r 16000 -c 1 -b 16 \"{wav}\"");
        var bytes = File.ReadAllBytes(wav);
        // RIFF starts with a 12-byte header, then chunks of a 4-byte id, a 4-byte little-endian
        // size and the body. A 16-byte "fmt " chunk at 12 puts the next chunk at 12 + 8 + 16 = 36.
        int i = 12;
        while (System.Text.Encoding.ASCII.GetString(bytes, i, 4) != "data") i += 8 + BitConverter.ToInt32(bytes, i + 4);
        // Returns only the data chunk's body, which starts 8 bytes after its id.
        return bytes[(i + 8)..(i + 8 + BitConverter.ToInt32(bytes, i + 4))];
    }
}
