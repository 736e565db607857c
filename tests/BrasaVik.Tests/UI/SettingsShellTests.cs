using System.Reflection;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Statistics;
using BrasaVik.UI;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.Tests.UI;

/// <summary>Drives the program's settings window: opened through App, clicked through automation peers.</summary>
public static class SettingsUi
{
    public static SettingsViewModel Vm => UiSession.Services.GetRequiredService<SettingsViewModel>();

    public static async Task<SettingsWindow> OpenAsync()
    {
        var app = (App)Application.Current!;
        app.ShowSettingsWindow();
        await PumpUntil(() => app.IsSettingsWindowVisible);
        Assert.True(app.IsSettingsWindowVisible);
        // The window is read from App's private field "_settingsWindow". If that field is renamed,
        // GetField returns null and this line throws NullReferenceException.
        return (SettingsWindow)typeof(App).GetField("_settingsWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;
    }

    public static async Task PumpUntil(Func<bool> done, int ms = 10_000)
    {
        // This polls every 20 ms for up to ms/20 rounds (500 with the default 10_000). It never
        // throws on timeout, so callers assert afterwards. The last RunJobs runs work queued after
        // the final check.
        for (var i = 0; i < ms / 20 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Only effectively visible controls count, so controls on hidden pages are skipped. First
    /// throws InvalidOperationException when nothing matches.
    /// </summary>
    public static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual
        => root.GetVisualDescendants().OfType<T>().First(c => c.IsEffectivelyVisible && (match?.Invoke(c) ?? true));

    public static void Click(Control control)
    {
        // Toggle buttons and check boxes go through the toggle pattern. Any other control must
        // expose invoke, or the cast throws InvalidCastException.
        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        if (peer is IToggleProvider toggle) toggle.Toggle();
        else ((IInvokeProvider)peer).Invoke();
        // Jobs the click queued are run here, so callers see the resulting state immediately.
        Dispatcher.UIThread.RunJobs();
    }

    public static Button ButtonFor(Visual root, System.Windows.Input.ICommand command) => Find<Button>(root, b => b.Command == command);

    /// <summary>Clicks a navigation entry; unsaved changes another test left behind are discarded when asked.</summary>
    public static async Task GoAsync(SettingsWindow window, string tip)
    {
        Click(NavEntry(window, tip));
        // This is a fixed 100 ms pump (5 rounds) that gives a confirmation dialog time to appear.
        // If none shows, the navigation simply went through.
        await PumpUntil(() => false, 100);
        if (window.OwnedWindows.OfType<ConfirmationDialog>().FirstOrDefault() is { } ask)
        {
            Click(ask.FindControl<Button>("ConfirmButton")!);
            await PumpUntil(() => !ask.IsVisible, 2000);
        }
    }

    public static Control NavEntry(Visual window, string tip)
        => Find<Control>(window, c => c is Button or ToggleButton && ToolTip.GetTip(c) as string == tip && c.Classes.Contains("nav-item"));
}

/// <summary>
/// xUnit runs the tests of one collection one after another, so these tests never drive the shared
/// App and its settings window at the same time as each other.
/// </summary>
[Collection("AlsaMic")]
public class SettingsShellTests
{
    [Fact]
    public Task Each_navigation_entry_shows_its_page() => UiSession.RunAsync(async () =>
    {
        var window = await SettingsUi.OpenAsync();
        // Home comes last, so the loop leaves the window where the other tests expect to start.
        var pages = new (string Tip, Type Page)[]
        {
            ("Workspaces", typeof(WorkspacesSettingsView)), ("AI Models", typeof(AiModelsSettingsView)),
            ("History", typeof(HistorySettingsView)), ("Hands-free", typeof(HandsFreeSettingsView)),
            ("Configuration", typeof(ConfigurationSettingsView)), ("Vocabulary", typeof(GlobalVocabularySettingsView)),
            ("Account", typeof(AccountSettingsView)), ("Home", typeof(HomeView)),
        };
        foreach (var (tip, page) in pages)
        {
            await SettingsUi.GoAsync(window, tip);
            await SettingsUi.PumpUntil(() => false, 200);
            // Only the listed page types are counted, so nested user controls of other types don't
            // disturb the check that exactly one page is visible.
            var shown = window.GetVisualDescendants().OfType<UserControl>().Where(c => c.IsEffectivelyVisible && pages.Any(p => p.Page == c.GetType())).ToList();
            Assert.Equal([page], shown.Select(c => c.GetType()));
            // The page must render some text, not just an empty shell.
            Assert.NotEmpty(shown[0].GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text)));
        }
        Assert.True(SettingsUi.Vm.IsHomeSelected);
    });

    [Fact]
    public Task Hiding_then_showing_keeps_the_window_and_its_state() => UiSession.RunAsync(async () =>
    {
        var window = await SettingsUi.OpenAsync();
        var vm = SettingsUi.Vm;
        await SettingsUi.GoAsync(window, "Configuration");
        vm.ConfigurationSubTabIndex = 2;
        vm.IsNavCollapsed = true;
        var hidden = 0;
        // Close is expected to hide the window, raising WindowHidden exactly once.
        window.WindowHidden += () => hidden++;
        window.Close();
        await SettingsUi.PumpUntil(() => !window.IsVisible);
        Assert.False(window.IsVisible);
        Assert.Equal(1, hidden);

        // Reopening must return the same instance that was hidden, not a new window.
        Assert.Same(window, await SettingsUi.OpenAsync());
        Assert.True(vm.IsConfigurationSelected);
        Assert.Equal(2, vm.ConfigurationSubTabIndex);
        Assert.True(SettingsUi.Find<AudioSettingsView>(window).IsEffectivelyVisible);
        // With the navigation collapsed, the content host keeps a 48-pixel left margin.
        Assert.Equal(48, SettingsUi.Find<Panel>(window, p => p.Name == "ContentHost").Margin.Left);
        // The view model and window outlive this test, so their state is put back for the tests
        // that follow.
        vm.IsNavCollapsed = false;
        await SettingsUi.GoAsync(window, "Home");
    });

    [Fact]
    public Task Leaving_a_page_with_unsaved_changes_asks_and_discards_them() => UiSession.RunAsync(async () =>
    {
        var window = await ConfigPagesTests.OpenConfigAsync(0);
        var vm = SettingsUi.Vm;
        var box = SettingsUi.Find<CheckBox>(SettingsUi.Find<GeneralSettingsView>(window), c => c.Content as string == "Team dictionary");
        // The starting value is recorded so the test can check that discarding restores it.
        var before = box.IsChecked;
        SettingsUi.Click(box);
        Assert.True(vm.General.IsDirty);

        // The entry is clicked directly rather than through GoAsync, so the prompt is handled by
        // the test itself.
        SettingsUi.Click(SettingsUi.NavEntry(window, "History"));
        await ConfigPagesTests.ConfirmAsync(window);
        await SettingsUi.PumpUntil(() => vm.IsHistorySelected);
        Assert.True(vm.IsHistorySelected);
        Assert.False(vm.General.IsDirty);
        Assert.Equal(before, box.IsChecked);
        await SettingsUi.GoAsync(window, "Home");
    });

    [Fact]
    public Task An_unsaved_General_edit_survives_switching_configuration_sub_tabs() => UiSession.RunAsync(async () =>
    {
        var window = await ConfigPagesTests.OpenConfigAsync(0);
        var vm = SettingsUi.Vm;
        var before = vm.General.TeamDictionaryEnabled;
        SettingsUi.Click(SettingsUi.Find<CheckBox>(SettingsUi.Find<GeneralSettingsView>(window), c => c.Content as string == "Team dictionary"));
        // This switches away to sub-tab 1 and back, with 300 ms pumps so each view swap completes.
        vm.ConfigurationSubTabIndex = 1;
        await SettingsUi.PumpUntil(() => false, 300);
        vm.ConfigurationSubTabIndex = 0;
        await SettingsUi.PumpUntil(() => false, 300);
        Assert.True(vm.General.IsDirty);
        Assert.Equal(!before, vm.General.TeamDictionaryEnabled);
        await SettingsUi.GoAsync(window, "Home");
    });

    private static TransactionRecord Dictation(string text, DateTime whenUtc, string app) => new()
    {
        TimestampUtc = whenUtc, RawTranscription = text, FinalContent = text, TotalDurationSeconds = 2,
        Metadata = new TransactionMetadata { RecordingDurationSeconds = 1.5, ActiveAppName = app },
    };

    [Fact]
    public Task Home_shows_the_recorded_usage() => UiSession.RunAsync(async () =>
    {
        var window = await SettingsUi.OpenAsync();
        var stats = UiSession.Services.GetRequiredService<IUsageStatisticsService>();
        var history = UiSession.Services.GetRequiredService<ITransactionHistoryService>();
        // The range is midnight UTC six days ago up to now, which is seven calendar days including
        // today.
        var weekStart = DateTime.UtcNow.Date.AddDays(-6);
        // Totals are taken before recording, because other tests in the session add their own
        // data.
        var before = await stats.GetSummaryAsync(weekStart, DateTime.UtcNow);
        // What the pipeline's TransactionCompleted subscribers do for each finished dictation.
        foreach (var r in new[] { Dictation("one two three four", DateTime.UtcNow, "Gedit"), Dictation("five six seven", DateTime.UtcNow, "Kate") })
        {
            await history.SaveAsync(r);
            await stats.RecordTransactionAsync(r);
        }
        var after = await stats.GetSummaryAsync(weekStart, DateTime.UtcNow);
        Assert.Equal(before.DictationCount + 2, after.DictationCount);
        // The two dictations hold 4 + 3 = 7 words.
        Assert.Equal(before.WordCount + 7, after.WordCount);

        await SettingsUi.GoAsync(window, "Workspaces");
        await SettingsUi.GoAsync(window, "Home");
        var home = SettingsUi.Find<HomeView>(window);
        // "N0" formats the count the way the view shows it. The pump waits for Home to catch up
        // after it is re-entered.
        await SettingsUi.PumpUntil(() => SettingsUi.Vm.Home.SessionCount == after.DictationCount.ToString("N0"));
        var texts = home.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains(after.DictationCount.ToString("N0"), texts);
        Assert.Contains(after.WordCount.ToString("N0"), texts);
        // Kate's dictation is saved second, so it is the most recent one.
        Assert.Contains("five six seven", texts);
        Assert.Contains("Kate", texts);
        // "View all" under the recent dictations opens History.
        SettingsUi.Click(SettingsUi.Find<Button>(home, b => b.Command == SettingsUi.Vm.Home.NavigateCommand && b.CommandParameter as string == "3"));
        Assert.True(SettingsUi.Vm.IsHistorySelected);
        await SettingsUi.GoAsync(window, "Home");
    });

    [Fact]
    public Task Statistics_dialog_presets_change_the_figures() => UiSession.RunAsync(async () =>
    {
        var window = await SettingsUi.OpenAsync();
        var stats = UiSession.Services.GetRequiredService<IUsageStatisticsService>();
        // One dictation 20 days ago: inside the 30-day range, outside the 7-day one.
        await stats.RecordTransactionAsync(Dictation(string.Join(" ", Enumerable.Repeat("word", 50)), DateTime.UtcNow.AddDays(-20), "Gedit"));
        // This is not awaited here: the task completes only when the dialog closes, and it is
        // awaited after Close.
        var shown = UsageStatisticsDialog.ShowAsync(window, stats);
        await SettingsUi.PumpUntil(() => window.OwnedWindows.OfType<UsageStatisticsDialog>().Any());
        var dialog = window.OwnedWindows.OfType<UsageStatisticsDialog>().Single();
        var vm = (UsageStatisticsDialogViewModel)dialog.DataContext!;

        async Task<string> Preset(int index)
        {
            SettingsUi.Click(SettingsUi.Find<Button>(dialog, b => b.Classes.Contains("preset") && b.CommandParameter as string == index.ToString()));
            // The expected figure comes from the same range calculator the dialog uses for this
            // preset.
            var (from, to, _) = UsageStatisticsRangeCalculator.CreatePresetRange(index, DateTime.UtcNow);
            var expected = (await stats.GetSummaryAsync(from, to)).WordCount.ToString("N0");
            await SettingsUi.PumpUntil(() => vm.WordCount == expected && !vm.IsBusy);
            Assert.Equal(expected, vm.WordCount);
            Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == expected);
            return expected;
        }
        var week = await Preset(1);
        var month = await Preset(2);
        // Group separators are removed before parsing. The month total must exceed the week total
        // by at least the 50 words dated 20 days ago.
        Assert.True(long.Parse(month.Replace(",", "")) >= long.Parse(week.Replace(",", "")) + 50);
        Assert.True(vm.IsPreset2Active && !vm.IsPreset1Active);
        dialog.Close();
        await shown;
    });
}
