using System.Diagnostics;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.History;
using BrasaVik.Core.Settings;
using BrasaVik.Tests.Audio;
using Microsoft.Extensions.Logging.Abstractions;
using static BrasaVik.Tests.Linux.X11PlatformTests;

namespace BrasaVik.Tests.UI;

/// <summary>
/// The built program on the X display dictates into a window: the activation hotkey (xdotool), speech from the
/// ALSA microphone stand-in (a FIFO only the program reads), the generated Whisper model, and a Tk text window
/// that has the focus and reports what it receives.
/// </summary>
[Collection("X11")]
public class DictationEndToEndTests
{
    [DllImport("libc")] private static extern int mkfifo(string path, uint mode);

    private static string ReadLogs(string home) => string.Join("\n", Directory.GetFiles(Path.Combine(home, ".config", "BrasaVik", "logs"))
        .Select(f => { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return new StreamReader(s).ReadToEnd(); }));

    private static int Count(string log, string line) => log.Split(line).Length - 1;

    private static async Task Until(Func<bool> done, int seconds, string what)
    {
        for (var i = 0; i < seconds * 4 && !done(); i++) await Task.Delay(250);
        Assert.True(done(), what);
    }

    [Fact]
    public async Task Hotkey_dictations_type_their_transcripts_into_the_focused_window()
    {
        var home = Directory.CreateTempSubdirectory("brasavik-dictation").FullName;
        var config = Directory.CreateDirectory(Path.Combine(home, ".config", "BrasaVik")).FullName;
        var settings = new AppSettings
        {
            HasCompletedOnboarding = true, AiRefinementEnabled = false, DebugLoggingEnabled = true,
            ActivationHotkey = HotkeyDefaults.GetDefaultActivationHotkey(),
        };
        settings.AudioProcessing.DeepFilterEnabled = false;
        new JsonSettingsService(NullLogger<JsonSettingsService>.Instance, Path.Combine(config, "settings.json")).SaveSync(settings);
        // The selected local model (WhisperModelSize.Small) where the program looks for it.
        Run("python3", Path.Combine(UiSession.RepoRoot, "stubs/whisper-model/make-tiny-model.py"),
            Directory.CreateDirectory(Path.Combine(config, "models")).FullName + "/ggml-small.bin");

        // The microphone: ALSA's default capture reads this FIFO, fed at 32000 bytes/s (speech when queued).
        var fifo = Path.Combine(home, "mic.raw");
        Assert.Equal(0, mkfifo(fifo, 0x180));
        var speech = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
        var stop = false;
        var feeder = new Thread(() =>
        {
            using var mic = new FileStream(fifo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            for (var silence = new byte[3200]; !stop; Thread.Sleep(100)) { mic.Write(speech.TryDequeue(out var c) ? c : silence); mic.Flush(); }
        }) { IsBackground = true };
        feeder.Start();

        // A window manager, as on a desktop: it gives the listening overlay the focus.
        var wm = Process.Start("openbox");
        await Until(() => Run("xprop", "-root", "_NET_SUPPORTING_WM_CHECK").Contains("window id"), 20, "no window manager");

        // The window that gets the text: it prints its whole content on every change.
        var target = Process.Start(new ProcessStartInfo("wish") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        var typed = "";
        target.OutputDataReceived += (_, e) => { if (e.Data is not null) typed = e.Data.Replace("\\n", "\n"); };
        target.BeginOutputReadLine();
        target.StandardInput.WriteLine("wm title . brasavik-dictation-target; text .t; pack .t; focus -force .t");
        target.StandardInput.WriteLine("bind .t <<Modified>> {puts [string map {\\n \\\\n} [.t get 1.0 end-1c]]; flush stdout; .t edit modified 0}");
        target.StandardInput.Flush();

        using var program = ProgramProcessStartTests.Start(home, new Dictionary<string, string>
        {
            ["ALSA_CONFIG_PATH"] = "/usr/share/alsa/alsa.conf:" + Path.Combine(UiSession.RepoRoot, "stubs/alsa/asound.conf"),
            ["BRASAVIK_MIC_RAW"] = fifo,
        });
        try
        {
            // VAD and noise-suppression models can't be had here: skip their download as a user would.
            var consent = "";
            await Until(() => (consent = Run("xdotool", "search", "--onlyvisible", "--name", "^Download Required Models$")) != "" || program.HasExited, 120, "no model consent dialog");
            Run("xdotool", "windowactivate", "--sync", consent.Split('\n')[0]);
            Run("xdotool", "key", "Tab", "space");
            await Until(() => ReadLogs(home).Contains("Registered Activation hotkey: Ctrl+Shift+Space"), 60, "the activation hotkey was not registered");

            var window = "";
            await Until(() => (window = Run("xdotool", "search", "--name", "^brasavik-dictation-target$")) != "", 20, "no target window");
            // Twice in a row: the overlay has the focus while it listens, and gives it back before the text goes in.
            for (var run = 1; run <= 2; run++)
            {
                Run("xdotool", "windowactivate", "--sync", window);
                var before = typed;
                Run("xdotool", "key", "ctrl+shift+space");
                await Until(() => Count(ReadLogs(home), "Overlay state → \"Listening\"") == run, 30, "the overlay did not show recording");
                var pcm = AlsaMicFixture.Speech("Please write down this short dictation test.");
                Array.Resize(ref pcm, (pcm.Length + 3199) / 3200 * 3200);
                foreach (var chunk in pcm.Chunk(3200)) speech.Enqueue(chunk);
                await Until(() => speech.IsEmpty, 30, "the microphone did not take the speech");
                await Task.Delay(500);
                Run("xdotool", "key", "ctrl+shift+space");
                await Until(() => Count(ReadLogs(home), "Overlay state → \"Processing\"") == run, 30, "the overlay did not show processing");
                await Until(() => Count(ReadLogs(home), "Recording processed") == run, 240, "the recording was not processed");

                var record = await new SqliteHistoryRepository(Path.Combine(config, "brasavik.db")).GetLatestAsync();
                Assert.NotNull(record);
                Assert.NotEmpty(record.FinalContent);
                // A space may join the second text to the first (smart spacing).
                await Until(() => typed.StartsWith(before) && typed[before.Length..].TrimStart() == record.FinalContent, 10,
                    $"run {run}: typed \"{typed}\", stored \"{record.FinalContent}\"");
            }
        }
        finally
        {
            stop = true;
            if (!program.HasExited) program.Kill(true);
            target.Kill();
            wm.Kill();
        }
    }
}
