using Avalonia;
using Avalonia.Headless;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Settings;
using BrasaVik.UI;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.UI;

/// <summary>
/// One headless Avalonia session for all UI tests, started through the program's own App: App.axaml's
/// resources and styles, and App.Services built by ServiceConfiguration (Linux platform), in a home of its own.
/// </summary>
public static class UiSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() =>
    {
        var home = Directory.CreateTempSubdirectory("brasavik-home").FullName;
        foreach (var (name, dir) in HomeVariables(home)) Environment.SetEnvironmentVariable(name, dir);
        // No audio warm-up (DeepFilterNet off): it would read the shared microphone stand-in while a test of
        // another collection is speaking into it.
        var settings = new AppSettings();
        settings.AudioProcessing.DeepFilterEnabled = false;
        new JsonSettingsService(NullLogger<JsonSettingsService>.Instance, Path.Combine(home, ".config", "BrasaVik", "settings.json")).SaveSync(settings);
        return HeadlessUnitTestSession.StartNew(typeof(UiSession));
    });

    /// <summary>HOME and the XDG folders of a home of its own under <paramref name="home"/>, created.</summary>
    public static IEnumerable<(string Name, string Dir)> HomeVariables(string home) =>
        new[] { ("HOME", ""), ("XDG_CONFIG_HOME", ".config"), ("XDG_DATA_HOME", ".local/share"), ("XDG_RUNTIME_DIR", "run") }
            .Select(v => (v.Item1, Directory.CreateDirectory(Path.Combine(home, v.Item2)).FullName));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont();

    // Test classes run in parallel, and an async test yields the UI thread at each await: one test at a time holds the gate.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static void Run(Action action) => RunAsync(() => { action(); return Task.CompletedTask; }).GetAwaiter().GetResult();

    // Through Func<Task<T>>: the Func<T> overload would hand back the inner task unawaited.
    public static Task RunAsync(Func<Task> action) => Session.Value.Dispatch(async () =>
    {
        await Gate.WaitAsync();
        try { await action(); } finally { Gate.Release(); }
        return 0;
    }, CancellationToken.None);

    public static IServiceProvider Services => App.Services!;

    public static string UiSource => Path.Combine(RepoRoot, "BrasaVik.UI", "src");

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir!.FullName, "BrasaVik.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
