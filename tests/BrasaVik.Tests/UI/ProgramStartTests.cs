using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Configuration;
using BrasaVik.Core.Settings;
using BrasaVik.Tests.Linux;
using BrasaVik.UI;
using BrasaVik.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PlatformStandIn;

namespace BrasaVik.Tests.UI;

[Collection("AlsaMic")]
public class ProgramStartTests
{
    [Fact]
    public Task App_builds_its_services_and_opens_the_settings_window() => UiSession.RunAsync(async () =>
    {
        var app = (App)Application.Current!;
        Assert.NotNull(UiSession.Services.GetService<ISettingsService>());
        app.ShowSettingsWindow();
        // Up to 200 × 50 ms = 10 s.
        for (var i = 0; i < 200 && !app.IsSettingsWindowVisible; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        Assert.True(app.IsSettingsWindowVisible);
        Assert.True(UiSession.Services.GetRequiredService<SettingsViewModel>().IsHomeSelected);
    });
}

/// <summary>The built program on the X display: its window appears, and a second start hands its URI over and exits.</summary>
[Collection("X11")]
public class ProgramProcessStartTests
{
    internal static Process Start(string home, params string[] args) => Start(home, new Dictionary<string, string>(), args);

    internal static Process Start(string home, Dictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in env) psi.Environment[name] = value;
        // The program as built next to this test build (same configuration).
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        psi.ArgumentList.Add(Path.Combine(UiSession.RepoRoot, "BrasaVik.UI", "bin", config, "net10.0", "BrasaVik.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The home variables point the program's config and data at the temp home.
        foreach (var (name, dir) in UiSession.HomeVariables(home)) psi.Environment[name] = dir;
        var p = Process.Start(psi)!;
        // Both redirected streams are drained, so the child never blocks on a full pipe.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    [Fact]
    public async Task The_program_shows_its_window_and_a_second_start_relays_the_uri()
    {
        // Each run gets a new home, so no earlier instance or settings carry over.
        var home = Directory.CreateTempSubdirectory("brasavik-start").FullName;
        using var first = Start(home);
        try
        {
            var found = false;
            // Up to 120 × 0.5 s = 60 s. It stops early if the program exits.
            for (var i = 0; i < 120 && !found && !first.HasExited; i++)
            {
                await Task.Delay(500);
                using var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name ^BrasaVik$") { RedirectStandardOutput = true })!;
                found = (await search.StandardOutput.ReadToEndAsync()).Trim().Length > 0;
            }
            Assert.True(found, "the settings window did not appear");

            // A link the program does not route: the first instance logs it (at warning level, which the log keeps).
            using var second = Start(home, "brasavik://open/relay-check");
            // The second start must hand the URI over and exit by itself with code 0 within 30 s.
            Assert.True(second.WaitForExit(30_000));
            Assert.Equal(0, second.ExitCode);
            var log = Path.Combine(home, ".config", "BrasaVik", "logs");
            string text = "";
            for (var i = 0; i < 40 && !text.Contains("brasavik://open/relay-check"); i++)
            {
                await Task.Delay(250);
                // The running instance still holds the log open for writing, hence
                // FileShare.ReadWrite.
                text = string.Join("\n", Directory.GetFiles(log).Select(f => { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return new StreamReader(s).ReadToEnd(); }));
            }
            // The URI may be logged with or without quotes.
            Assert.Matches("Received unrecognized deep link URI: \"?brasavik://open/relay-check", text);
        }
        finally
        {
            // Kill(true) also ends any child processes.
            if (!first.HasExited) first.Kill(true);
        }
    }

    [Fact]
    public async Task A_started_program_stores_the_built_in_provider_and_the_catalog_models()
    {
        var home = Directory.CreateTempSubdirectory("brasavik-provider").FullName;
        var config = Directory.CreateDirectory(Path.Combine(home, ".config", "BrasaVik")).FullName;
        // With onboarding done, the wizard stays closed.
        var settings = new AppSettings { HasCompletedOnboarding = true, PlatformAccount = new PlatformAccountSettings { ApiEnvironment = "Local" } };
        settings.AudioProcessing.DeepFilterEnabled = false;
        new JsonSettingsService(NullLogger<JsonSettingsService>.Instance, Path.Combine(config, "settings.json")).SaveSync(settings);
        // The stand-in where the Local environment's fixed address points.
        await using var standIn = StandIn.Create(41951, 0, Path.Combine(home, "platform"));
        await standIn.StartAsync();
        using var program = Start(home, new Dictionary<string, string> { [ApiEnvironmentConfig.OverrideVariable] = "1" });
        try
        {
            // Silero VAD can't be had here: skip its download as a user would.
            var consent = "";
            // Up to 240 × 0.5 s = 120 s. An empty result means no such window yet.
            for (var i = 0; i < 240 && (consent = RunX("search --onlyvisible --name ^Download.Required.Models$")) == "" && !program.HasExited; i++) await Task.Delay(500);
            // xdotool can list several window ids; the first is used.
            RunX($"windowfocus --sync {consent.Split('\n')[0]}");
            RunX("key Tab space");

            // Without pooling, each poll opens the database afresh and closes it again.
            var providers = new SqliteAiProviderRepository($"Data Source={Path.Combine(config, "brasavik.db")};Pooling=False");
            IReadOnlyList<AiModel> models = [];
            for (var i = 0; i < 240 && models.Count < 2; i++)
            {
                await Task.Delay(500);
                // The database may not exist yet or may be mid-creation while the program starts,
                // so failed reads just retry.
                try { models = await providers.GetAllModelsAsync(); } catch (Microsoft.Data.Sqlite.SqliteException) { }
            }
            var builtIn = Assert.Single(await providers.GetAllProvidersAsync(), p => p.IsBuiltIn);
            Assert.Equal("http://localhost:41951/v1", builtIn.ApiBaseUrl);
            // Ordered, so the check does not depend on insertion order.
            Assert.Equal(["echo", "pocketsphinx-en-us"], models.Where(m => m.ProviderId == builtIn.Id).Select(m => m.ModelId).Order());
        }
        finally
        {
            if (!program.HasExited) program.Kill(true);
        }
    }

    private static string RunX(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }
}
