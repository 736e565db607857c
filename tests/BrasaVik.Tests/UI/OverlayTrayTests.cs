using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Notifications;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.UI;
using BrasaVik.UI.Controls.Overlay;
using BrasaVik.UI.Tray;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.Tests.UI;

/// <summary>The overlay's copy mode, the tray menu's rows and an action balloon, headless through the program's App.</summary>
[Collection("X11")] // copy mode's clipboard service is xclip on the X display
public class OverlayTrayTests
{
    /// <summary>
    /// Unlike the history tests' helper, this one asserts. It waits up to 200 × 25 ms = 5 s.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Assert.True(done());
    }

    private static async Task<T> Opened<T>(Func<Task> open) where T : Window
    {
        T? window = null;
        // The handler is registered before open() runs, so a window that opens inside it is not
        // missed. Disposing it removes the class handler.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<T>((w, _) => window = w);
        await open();
        await Until(() => window is not null);
        return window!;
    }

    /// <summary>
    /// Invoking the automation peer runs the button's click as a user press would.
    /// </summary>
    private static void Invoke(Button button) => ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    [Fact]
    public Task Copy_mode_puts_the_text_on_the_clipboard() => UiSession.RunAsync(async () =>
    {
        var overlay = UiSession.Services.GetRequiredService<IOverlayService>();
        var window = await Opened<ListeningOverlayWindow>(() => overlay.ShowCopyableResultAsync("dictated for copying"));
        Assert.True(overlay.IsCopyMode);
        var copy = window.GetVisualDescendants().OfType<OverlayCopyModePanel>().First(p => p.IsVisible)
            .GetVisualDescendants().OfType<Button>().Single();
        Invoke(copy);
        var clipboard = UiSession.Services.GetRequiredService<IClipboardService>();
        string? text = null;
        // The clipboard write can lag the click, so this polls for up to 40 × 50 ms = 2 s.
        for (var i = 0; i < 40 && text != "dictated for copying"; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); text = await clipboard.GetTextAsync(); }
        Assert.Equal("dictated for copying", text);
        // After a copy the overlay dismisses itself.
        await Until(() => !overlay.IsVisible);
    });

    [Fact]
    public Task A_session_shown_right_after_a_copy_stays_visible() => UiSession.RunAsync(async () =>
    {
        var overlay = UiSession.Services.GetRequiredService<IOverlayService>();
        var window = await Opened<ListeningOverlayWindow>(() => overlay.ShowCopyableResultAsync("copied before dictating"));
        Invoke(window.GetVisualDescendants().OfType<OverlayCopyModePanel>().First(p => p.IsVisible).GetVisualDescendants().OfType<Button>().Single());
        var clipboard = UiSession.Services.GetRequiredService<IClipboardService>();
        for (var i = 0; i < 40 && await clipboard.GetTextAsync() != "copied before dictating"; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        // A new session starts while the copy's dismiss is still pending.
        await overlay.ShowAsync();
        // Past the copy's 2 s delayed dismiss.
        for (var i = 0; i < 60; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        // The pending dismiss must not hide the session shown after it.
        Assert.True(overlay.IsVisible);
        await overlay.HideAsync();
        await Until(() => !overlay.IsVisible);
    });

    [Fact]
    public Task Tray_rows_open_settings_toggle_ai_refinement_and_request_quit() => UiSession.RunAsync(async () =>
    {
        var app = (App)Application.Current!;
        var loc = UiSession.Services.GetRequiredService<ILocalizationService>();
        var settings = UiSession.Services.GetRequiredService<ISettingsService>();
        int opened = 0, quits = 0;
        // The second callback opens settings and the third requests quit. The counters show each
        // row fired its own callback once.
        using var tray = new WindowsTrayController(UiSession.Services, () => { opened++; app.ShowSettingsWindow(); }, () => { }, () => quits++, () => { });
        tray.Start();

        // Each row is pressed where it shows in a freshly opened menu (rows act on press); a leaf row closes the menu.
        void Click(string key)
        {
            var menu = tray.ShowMenu(100, 100);
            Dispatcher.UIThread.RunJobs();
            var label = menu.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == loc.GetString(key));
            // The label's centre in menu coordinates, where the press lands.
            var at = label.TranslatePoint(new Point(label.Bounds.Width / 2, label.Bounds.Height / 2), menu)!.Value;
            menu.MouseDown(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            Assert.False(menu.IsVisible);
        }

        Click("tray.settings");
        Assert.Equal(1, opened);
        await Until(() => app.IsSettingsWindowVisible);

        // Toggled twice, so the shared setting ends as it started.
        var before = settings.LoadSync().AiRefinementEnabled;
        Click("tray.aiRefinement");
        // The toggle saves asynchronously.
        await Until(() => settings.LoadSync().AiRefinementEnabled != before);
        Click("tray.aiRefinement");
        await Until(() => settings.LoadSync().AiRefinementEnabled == before);

        Click("tray.quit");
        Assert.Equal(1, quits);
    });

    [Fact]
    public Task A_balloon_shows_its_actions_and_runs_the_one_clicked() => UiSession.RunAsync(async () =>
    {
        var ran = new List<string>();
        var balloons = UiSession.Services.GetRequiredService<IBalloonNotificationService>();
        var window = await Opened<BalloonNotificationWindow>(() => balloons.ShowAsync(new BalloonNotification("Model ready", "Switch now?",
            Actions: [new BalloonAction("Switch", () => ran.Add("switch")), new BalloonAction("Later", () => ran.Add("later"))])));
        await Until(() => window.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Switch"));
        Invoke(window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Switch"));
        await Until(() => ran.Count > 0);
        // Only the clicked action runs; "Later" is not called.
        Assert.Equal(["switch"], ran);
    });
}
