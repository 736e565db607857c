using System.Diagnostics;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Linux;

/// <summary>Starts its own Xvfb when there is no DISPLAY and points this process (and the tools it runs) at it.</summary>
public sealed class XDisplayFixture : IDisposable
{
    private readonly Process? _xvfb;

    public XDisplayFixture()
    {
        // When a DISPLAY is already set, it is used as is. _xvfb stays null, so Dispose leaves
        // that server alone.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        // "-displayfd 1" makes Xvfb choose a free display number and print it on stdout once
        // ready, so ReadLine also waits for startup. "-nolisten tcp" keeps the server local.
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 1024x768x24")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Child processes inherit this variable, so xdotool, xev and xclip all reach the same
        // server.
        Environment.SetEnvironmentVariable("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        if (_xvfb is null) return;
        _xvfb.Kill();
        _xvfb.WaitForExit();
        // Cleared so nothing run later points at the killed server.
        Environment.SetEnvironmentVariable("DISPLAY", null);
    }
}

/// <summary>
/// One collection shares one display and runs its tests one at a time. Focus and key grabs are
/// global to the X server, so parallel tests would disturb each other.
/// </summary>
[CollectionDefinition("X11")]
public class X11Collection : ICollectionFixture<XDisplayFixture>;

[Collection("X11")]
public class X11PlatformTests
{
    /// <summary>Runs an X tool and returns its output, trimmed.</summary>
    internal static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is read to the end before WaitForExit. Waiting first can deadlock when the tool
        // fills the pipe buffer.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    [Fact]
    public async Task Hotkey_fires_on_its_key_only()
    {
        using var hotkeys = new X11GlobalHotkeyService(NullLogger<X11GlobalHotkeyService>.Instance);
        var pressed = new List<HotkeyPressedEventArgs>();
        hotkeys.HotkeyPressed += (_, e) => { lock (pressed) pressed.Add(e); };
        Assert.True(await hotkeys.RegisterHotkeyAsync(1, ModifierKeys.Ctrl | ModifierKeys.Shift, 'K'));
        // Another X client (its own connection) cannot grab the same combination: BadAccess, reported as false.
        using (var other = new X11GlobalHotkeyService(NullLogger<X11GlobalHotkeyService>.Instance))
            Assert.False(await other.RegisterHotkeyAsync(9, ModifierKeys.Ctrl | ModifierKeys.Shift, 'K'));

        // These are near misses: a different key, a missing modifier, and the bare key. None of
        // them may fire.
        Run("xdotool", "key", "ctrl+shift+j", "ctrl+k", "k");
        // The 300 ms pause gives a wrongly fired event time to arrive before emptiness is
        // asserted.
        await Task.Delay(300);
        Assert.Empty(pressed);

        Run("xdotool", "key", "ctrl+shift+k");
        // Polls every 20 ms, up to 250 times, which is about 5 seconds.
        for (var i = 0; i < 250 && pressed.Count == 0; i++) await Task.Delay(20);
        var e = Assert.Single(pressed);
        Assert.Equal((1, ModifierKeys.Ctrl | ModifierKeys.Shift, 'K'), (e.HotkeyId, e.Modifiers, e.KeyCode));

        Assert.True(await hotkeys.UnregisterHotkeyAsync(1));
        Run("xdotool", "key", "ctrl+shift+k");
        await Task.Delay(300);
        // After unregistering, the count must stay at the one earlier press.
        Assert.Single(pressed);
    }

    /// <summary>Opens an xev window (it prints each KeyPress with the text it makes) and returns it with its X id.</summary>
    private static async Task<(Process Xev, string Window, System.Text.StringBuilder Log)> OpenXevAsync(string name)
    {
        // stdbuf -oL makes xev flush each line. Through a pipe its output would otherwise be
        // block-buffered and arrive late.
        var xev = Process.Start(new ProcessStartInfo("stdbuf", "-oL xev -name " + name) { RedirectStandardOutput = true })!;
        var log = new System.Text.StringBuilder();
        xev.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        xev.BeginOutputReadLine();
        string window = "";
        // Retries every 50 ms, up to 100 times, because the window appears only once xev has
        // mapped it. The first match is taken when several windows share the name.
        for (var i = 0; i < 100 && window == ""; i++, await Task.Delay(50))
            window = Run("xdotool", "search", "--name", name).Split('\n')[0];
        return (xev, window, log);
    }

    [Fact]
    public async Task Injected_text_arrives_in_the_window_that_had_the_focus()
    {
        var (target, window, log) = await OpenXevAsync("brasavik-inject-test");
        var (other, otherWindow, _) = await OpenXevAsync("brasavik-overlay-stand-in");
        try
        {
            // --sync waits until the focus change has actually happened before capturing.
            Run("xdotool", "windowfocus", "--sync", window);
            var focus = new X11WindowFocusService(NullLogger<X11WindowFocusService>.Instance);
            focus.CaptureCurrentWindow();
            Assert.Equal("brasavik-inject-test", (await new X11ContextHarvester().GetCurrentContextAsync()).WindowTitle);
            // Moving focus to a second window makes RestoreCapturedWindow do real work before
            // injection.
            Run("xdotool", "windowfocus", "--sync", otherWindow);
            focus.RestoreCapturedWindow();

            var injector = new XdotoolTextInjectionService(new XclipClipboardService(), NullLogger<XdotoolTextInjectionService>.Instance);
            Assert.True(await injector.InjectTextAsync("Hello, X11 world!", resolvedMode: TextInjectionMode.SendKeys));

            string typed = "";
            for (var i = 0; i < 100 && typed != "Hello, X11 world!"; i++, await Task.Delay(50))
                lock (log)
                    typed = string.Concat(Regex.Matches(log.ToString(), @"KeyPress event(?:[^\n]*\n){3}\s*XLookupString gives \d+ bytes: (?:\([0-9a-f ]+\) ""(.*)"")?")
                        .Select(m => m.Groups[1].Value));
            Assert.Equal("Hello, X11 world!", typed);
        }
        finally
        {
            target.Kill();
            other.Kill();
        }
    }

    [Fact]
    public async Task With_the_desktop_focused_injection_finds_no_target()
    {
        var (overlay, window, _) = await OpenXevAsync("brasavik-overlay-over-desktop");
        try
        {
            // The focus goes to the root window, which stands for the desktop. The capture records
            // it, and injection then has no target and returns false.
            Run("xdotool", "windowfocus", "--sync", Regex.Match(Run("xwininfo", "-root"), @"Window id: (0x[0-9a-f]+)").Groups[1].Value);
            var focus = new X11WindowFocusService(NullLogger<X11WindowFocusService>.Instance);
            focus.CaptureCurrentWindow();
            Run("xdotool", "windowfocus", "--sync", window);
            focus.RestoreCapturedWindow();

            var injector = new XdotoolTextInjectionService(new XclipClipboardService(), NullLogger<XdotoolTextInjectionService>.Instance);
            Assert.False(await injector.InjectTextAsync("nowhere to go"));
        }
        finally { overlay.Kill(); }
    }

    [Fact]
    public async Task Clipboard_round_trips_text_and_backup()
    {
        var clipboard = new XclipClipboardService();
        await clipboard.SetTextAsync("first ünïcode");
        Assert.Equal("first ünïcode", await clipboard.GetTextAsync());

        var backup = await clipboard.BackupAsync();
        await clipboard.SetTextAsync("second");
        Assert.Equal("second", await clipboard.GetTextAsync());
        await clipboard.RestoreAsync(backup);
        Assert.Equal("first ünïcode", await clipboard.GetTextAsync());
    }

    [Fact]
    public async Task Credential_store_keeps_a_secret_across_instances()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "BrasaVik", ".credentials");
            await new LinuxSecureCredentialStore(NullLogger<LinuxSecureCredentialStore>.Instance, path).SetCredentialAsync("api", "s3cret");
            ISecureCredentialStore store = new LinuxSecureCredentialStore(NullLogger<LinuxSecureCredentialStore>.Instance, path);
            Assert.Equal("s3cret", await store.GetCredentialAsync("api"));
            // The credential file is readable and writable by its owner only (mode 0600).
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));

            await store.DeleteCredentialAsync("api");
            Assert.Equal(CredentialLookupStatus.NotFound, (await store.TryGetCredentialAsync("api")).Status);

            // A file that exists but cannot be parsed is not an absent credential.
            File.WriteAllText(path, "{broken");
            Assert.Equal(CredentialLookupStatus.Unavailable, (await store.TryGetCredentialAsync("api")).Status);
            // An unreadable file is not overwritten: setting a credential throws instead.
            await Assert.ThrowsAsync<IOException>(() => store.SetCredentialAsync("api", "x"));
        }
        finally { dir.Delete(true); }
    }
}

public class LinuxRegistrationTests
{
    [Fact]
    public void Registration_needs_only_logging_and_serves_the_startup_set()
    {
        // The second-instance path runs the registration against a container holding only logging.
        var services = new ServiceCollection().AddLogging();
        BrasaVik.Platform.Linux.Extensions.ServiceCollectionExtensions.AddLinuxPlatformServices(services);
        // ValidateOnBuild fails if any registered service needs something not in the container, so
        // passing proves logging is enough.
        using var sp = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        Assert.NotNull(sp.GetService<IDeepLinkHandler>());
        Assert.True(sp.GetRequiredService<IPermissionCheckService>().HasMicrophonePermissionAsync().Result);
    }
}
