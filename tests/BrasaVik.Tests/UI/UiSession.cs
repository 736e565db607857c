using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

namespace BrasaVik.Tests.UI;

/// <summary>One headless Avalonia session for all UI tests, with the resources and styles App.axaml includes.</summary>
public static class UiSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(UiSession)));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont();

    public static void Run(Action action) => Session.Value.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public static string UiSource => Path.Combine(RepoRoot, "002_BrasaVikUI", "src");

    private static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir!.FullName, "BrasaVik.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public sealed class TestApp : Application
    {
        public override void Initialize()
        {
            _ = typeof(BrasaVik.UI.Controls.FlyoutPicker).Assembly; // load the app assembly, whose compiled XAML the avares:// URIs name
            Styles.Add(new FluentTheme());
            var appAxaml = File.ReadAllText(Path.Combine(UiSource, "App.axaml"));
            var baseUri = new Uri("avares://BrasaVik/App.axaml");
            foreach (Match m in Regex.Matches(appAxaml, "<(ResourceInclude|StyleInclude) Source=\"([^\"]+)\""))
                if (m.Groups[1].Value == "ResourceInclude")
                    Resources.MergedDictionaries.Add(new ResourceInclude(baseUri) { Source = new Uri(m.Groups[2].Value) });
                else
                    Styles.Add(new StyleInclude(baseUri) { Source = new Uri(m.Groups[2].Value) });
        }
    }
}
