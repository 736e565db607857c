using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace BrasaVik.Tests.UI;

public class ThemeResourceTests
{
    // Keys a view defines for itself (in code) rather than taking from the app's resources.
    private static readonly string[] ViewLocal = ["AmberSoftBrush", "VocabArrowUp", "VocabArrowDown", "VocabArrowTop", "VocabArrowBottom"];

    /// <summary>
    /// In .axaml files, keys defined in the same file by x:Key are skipped. In .cs files, a match
    /// is a string literal passed to one of the listed lookups (possibly after other arguments), or
    /// any literal of the form "Icon" plus a capital letter.
    /// </summary>
    private static IEnumerable<string> UsedKeys()
    {
        foreach (var file in Directory.EnumerateFiles(UiSession.UiSource, "*.*", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            if (file.EndsWith(".axaml"))
            {
                var local = Regex.Matches(text, "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
                foreach (Match m in Regex.Matches(text, @"\{(?:Static|Dynamic)Resource (?:ResourceKey=)?([A-Za-z0-9_]+)\}"))
                    if (!local.Contains(m.Groups[1].Value)) yield return m.Groups[1].Value;
            }
            else if (file.EndsWith(".cs"))
                foreach (Match m in Regex.Matches(text, @"\b(?:FindResource|GetResourceObservable|TryGetResource|ResourceExtension|BindResource|Res|Icon|FindGeometry)\((?:[^()""]*,\s*)?""([A-Za-z0-9_]+)""|""(Icon[A-Z]\w*)"""))
                    yield return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        }
    }

    [Fact]
    public void Every_resource_key_the_views_use_resolves_in_light_and_dark() => UiSession.Run(() =>
    {
        var keys = UsedKeys().Except(ViewLocal).Distinct().ToList();
        // This floor catches a wrong source path or a broken pattern, either of which would find
        // no keys and pass vacuously.
        Assert.True(keys.Count > 50, $"only {keys.Count} keys found");
        var app = Application.Current!;
        var missing = from key in keys from variant in new[] { ThemeVariant.Light, ThemeVariant.Dark }
                      where !app.TryGetResource(key, variant, out _) select $"{key} ({variant})";
        if (missing.Any()) Assert.Fail(string.Join(", ", missing));
    });

    [Fact]
    public void Linux_window_frame_styles_load_from_their_avares_uri() => UiSession.Run(() =>
    {
        var include = new StyleInclude(new Uri("avares://BrasaVik/Styles/")) { Source = new Uri("avares://BrasaVik/Styles/LinuxWindowFrame.axaml") };
        // Reading Loaded forces the style file to load from its avares URI.
        Assert.NotEmpty(include.Loaded.Children);
        using var icon = Avalonia.Platform.AssetLoader.Open(new Uri("avares://BrasaVik/Resources/Icons/app-icon.png"));
        Assert.True(icon.Length > 0);
    });
}
