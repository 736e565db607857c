using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using BrasaVik.UI.Views.Notifications;
using Avalonia.Headless;
using Avalonia.Input.Platform;
using BrasaVik.Platform.Linux.Services;
using BrasaVik.Tests.Audio;
using BrasaVik.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.UI;

public class ConfigPagesTests
{
    internal static async Task<SettingsWindow> OpenConfigAsync(int subTab)
    {
        var window = await SettingsUi.OpenAsync();
        await SettingsUi.GoAsync(window, "Configuration");
        SettingsUi.Vm.ConfigurationSubTabIndex = subTab;
        await SettingsUi.PumpUntil(() => false, 300);
        return window;
    }

    // Answers the confirmation dialog the window opens over itself (dimmed while it is open).
    internal static async Task ConfirmAsync(SettingsWindow window)
    {
        var dimming = window.FindControl<Border>("DimmingOverlay")!;
        await SettingsUi.PumpUntil(() => window.OwnedWindows.OfType<ConfirmationDialog>().Any());
        Assert.True(dimming.IsVisible);
        var ask = window.OwnedWindows.OfType<ConfirmationDialog>().Last();
        SettingsUi.Click(ask.FindControl<Button>("ConfirmButton")!);
        await SettingsUi.PumpUntil(() => !ask.IsVisible && !dimming.IsVisible);
        Assert.False(dimming.IsVisible);
    }

    [Fact]
    public Task General_page_saves_through_the_settings_service_and_cancel_restores() => UiSession.RunAsync(async () =>
    {
        var window = await OpenConfigAsync(0);
        var settings = UiSession.Services.GetRequiredService<ISettingsService>();
        var general = SettingsUi.Vm.General;
        var page = SettingsUi.Find<GeneralSettingsView>(window);
        var stored = (await settings.LoadAsync()).SmartSpaceInjectionEnabled;
        var box = SettingsUi.Find<CheckBox>(page, c => c.Content as string == "Smart spacing");

        SettingsUi.Click(box);
        Assert.True(general.IsDirty);
        SettingsUi.Click(SettingsUi.ButtonFor(page, general.SavePageCommand));
        await SettingsUi.PumpUntil(() => !general.IsDirty);
        Assert.Equal(!stored, (await settings.LoadAsync()).SmartSpaceInjectionEnabled);

        SettingsUi.Click(box);
        Assert.Equal(stored, box.IsChecked);
        SettingsUi.Click(SettingsUi.ButtonFor(page, general.CancelPageCommand));
        await ConfirmAsync(window);
        Assert.False(general.IsDirty);
        Assert.Equal(!stored, box.IsChecked);
        Assert.Equal(!stored, (await settings.LoadAsync()).SmartSpaceInjectionEnabled);
    });

    [Fact]
    public Task Saving_General_leaves_the_speech_text_and_device_settings_as_they_are() => UiSession.RunAsync(async () =>
    {
        var window = await OpenConfigAsync(0);
        var service = UiSession.Services.GetRequiredService<ISettingsService>();
        var original = await service.LoadAsync();
        var general = SettingsUi.Vm.General;
        var page = SettingsUi.Find<GeneralSettingsView>(window);
        SettingsUi.Click(SettingsUi.Find<CheckBox>(page, c => c.Content as string == "Start minimized"));
        // Meanwhile another part of the program sets them (the page, holding an unsaved edit, is not reloaded).
        var settings = await service.LoadAsync();
        settings.AsrProvider.Mode = AsrProviderMode.Local;
        (settings.SelectedAsrModelId, settings.ActiveSpeechRecognitionModelId) = ("base", Guid.NewGuid());
        (settings.LlmProvider.Mode, settings.ActiveTextProcessingModelId) = (LlmProviderMode.Local, null);
        settings.SelectedAudioDeviceId = "bv-test-device";
        await service.SaveAsync(settings, "System", SettingsChangeKind.All);

        SettingsUi.Click(SettingsUi.ButtonFor(page, general.SavePageCommand));
        await SettingsUi.PumpUntil(() => !general.IsDirty);
        var saved = await service.LoadAsync();
        Assert.Equal((AsrProviderMode.Local, "base", settings.ActiveSpeechRecognitionModelId, LlmProviderMode.Local, (Guid?)null, "bv-test-device", !original.StartMinimized),
            (saved.AsrProvider.Mode, saved.SelectedAsrModelId, saved.ActiveSpeechRecognitionModelId, saved.LlmProvider.Mode, saved.ActiveTextProcessingModelId,
                saved.SelectedAudioDeviceId, saved.StartMinimized));
        await service.SaveAsync(original, "Test", SettingsChangeKind.All);
    });

    [Fact]
    public Task The_General_page_shows_AI_refinement_toggled_by_its_hotkey() => UiSession.RunAsync(async () =>
    {
        await OpenConfigAsync(0);
        var general = SettingsUi.Vm.General;
        var shown = general.AiRefinementEnabled;
        var main = UiSession.Services.GetRequiredService<MainViewModel>();
        await main.ToggleAiRefinementAsync();
        await SettingsUi.PumpUntil(() => general.AiRefinementEnabled != shown && !general.IsDirty);
        Assert.Equal((!shown, false), (general.AiRefinementEnabled, general.IsDirty));
        await main.ToggleAiRefinementAsync();
        await SettingsUi.PumpUntil(() => general.AiRefinementEnabled == shown && !general.IsDirty);
    });

    [Fact]
    public Task Recordings_page_saves_its_slice_and_cancel_restores() => UiSession.RunAsync(async () =>
    {
        var window = await OpenConfigAsync(5);
        var settings = UiSession.Services.GetRequiredService<ISettingsService>();
        var vm = SettingsUi.Vm.Recordings;
        var page = SettingsUi.Find<RecordingsSettingsView>(window);
        await SettingsUi.PumpUntil(() => false, 300);
        var stored = (await settings.LoadAsync()).Recording.KeepAudio;
        var box = SettingsUi.Find<CheckBox>(page);
        Assert.Equal(stored, box.IsChecked);
        // The row shows its title and description beside the editor.
        var row = SettingsUi.Find<SettingsRow>(page, r => r.GetVisualDescendants().Contains(box));
        Assert.NotNull(SettingsUi.Find<TextBlock>(row, t => t.Text == "Keep audio"));
        Assert.NotNull(SettingsUi.Find<TextBlock>(row, t => t.Text?.StartsWith("Keep the audio file") == true));

        SettingsUi.Click(box);
        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.SavePageCommand));
        await SettingsUi.PumpUntil(() => !vm.IsDirty);
        Assert.Equal(!stored, (await settings.LoadAsync()).Recording.KeepAudio);
        // Saving raises a toast, shown in the settings window.
        await SettingsUi.PumpUntil(() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == "Recording settings saved"));
        Assert.Contains(SettingsUi.Find<ToastHostView>(window).GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Recording settings saved");

        SettingsUi.Click(box);
        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.CancelPageCommand));
        await ConfirmAsync(window);
        Assert.Equal(!stored, box.IsChecked);
        Assert.Equal(!stored, (await settings.LoadAsync()).Recording.KeepAudio);
    });

    [Fact]
    public Task Personal_page_saves_the_context_and_cancel_restores() => UiSession.RunAsync(async () =>
    {
        var window = await OpenConfigAsync(4);
        var store = UiSession.Services.GetRequiredService<BrasaVik.Core.Sync.ISyncedSettingsStore>();
        var vm = SettingsUi.Vm.PersonalContext;
        var page = SettingsUi.Find<PersonalContextSettingsView>(window);
        var text = SettingsUi.Find<TextBox>(page, t => t.AcceptsReturn);
        var context = $"I write release notes for BrasaVik ({Guid.NewGuid():N})";
        // Sharing the context with cloud providers is off (as synced from another device); saving keeps it off.
        var stored = await store.LoadAsync();
        stored.PersonalContextCloud = false;
        await store.SaveAsync(stored);

        text.Text = context;
        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.SaveCommand));
        await SettingsUi.PumpUntil(() => !vm.IsDirty);
        var saved = await store.LoadAsync();
        Assert.Equal(context, saved.PersonalContext);
        Assert.False(saved.PersonalContextCloud);

        text.Text = "draft that is thrown away";
        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.CancelCommand));
        await ConfirmAsync(window);
        Assert.Equal(context, text.Text);
        Assert.Equal(context, (await store.LoadAsync()).PersonalContext);
    });
}

/// <summary>The Hotkeys page against the program's X11 hotkey service (on the X11 collection's display).</summary>
[Collection("X11")]
public class HotkeyPageTests
{
    // Another X client: it cannot grab a combination the program holds.
    private static async Task<bool> HeldByTheProgram(ModifierKeys modifiers, int key)
    {
        using var other = new X11GlobalHotkeyService(NullLogger<X11GlobalHotkeyService>.Instance);
        return !await other.RegisterHotkeyAsync(9, modifiers, key);
    }

    [Fact]
    public Task Recording_a_hotkey_re_registers_it_and_a_conflicting_one_is_refused() => UiSession.RunAsync(async () =>
    {
        var hotkeys = UiSession.Services.GetRequiredService<IGlobalHotkeyService>();
        try
        {
            // The program's start: MainViewModel registers the saved hotkeys and follows settings changes.
            await UiSession.Services.GetRequiredService<MainViewModel>().InitializeAsync();
            var window = await ConfigPagesTests.OpenConfigAsync(1);
            var vm = SettingsUi.Vm.Hotkey;
            var page = SettingsUi.Find<HotkeySettingsView>(window);
            const ModifierKeys ctrlShift = ModifierKeys.Ctrl | ModifierKeys.Shift;
            async Task RecordAndSave(PhysicalKey key, int keyCode)
            {
                SettingsUi.Click(SettingsUi.ButtonFor(page, vm.StartRecordingCommand));
                Assert.True(page.FindControl<HotkeyRecorder>("ActivationRecorder")!.IsActive);
                window.KeyPressQwerty(key, RawInputModifiers.Control | RawInputModifiers.Shift);
                Dispatcher.UIThread.RunJobs();
                Assert.Equal((ctrlShift, keyCode), (vm.Modifiers, vm.KeyCode));
                SettingsUi.Click(SettingsUi.ButtonFor(page, vm.SavePageCommand));
                await SettingsUi.PumpUntil(() => !vm.IsDirty);
                var saved = (await UiSession.Services.GetRequiredService<ISettingsService>().LoadAsync()).ActivationHotkey;
                Assert.Equal((ctrlShift, keyCode), (saved.Modifiers, saved.KeyCode));
                // MainViewModel re-registers on the settings change (off the UI thread).
                await SettingsUi.PumpUntil(() => false, 1500);
            }
            await RecordAndSave(PhysicalKey.J, 'J');
            Assert.True(await HeldByTheProgram(ctrlShift, 'J'));
            await RecordAndSave(PhysicalKey.U, 'U');
            Assert.True(await HeldByTheProgram(ctrlShift, 'U'));
            Assert.False(await HeldByTheProgram(ctrlShift, 'J'));

            // Ctrl+C is the desktop's Copy: refused, the recorded combination stays and the page says why.
            SettingsUi.Click(SettingsUi.ButtonFor(page, vm.StartRecordingCommand));
            window.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
            Dispatcher.UIThread.RunJobs();
            Assert.False(vm.IsRecording);
            Assert.Equal((ctrlShift, 'U'), (vm.Modifiers, vm.KeyCode));
            Assert.False(vm.IsDirty);
            Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == vm.ConflictWarning && t.Text!.Contains("Copy"));
        }
        finally
        {
            // The X11 collection's display goes away after its tests; the program's connection must not outlive it.
            hotkeys.Dispose();
        }
    });
}

[Collection("AlsaMic")]
public class AudioPageTests(AlsaMicFixture mic)
{
    [Fact]
    public Task Audio_page_lists_the_capture_devices() => UiSession.RunAsync(async () =>
    {
        _ = mic;
        var window = await ConfigPagesTests.OpenConfigAsync(2);
        var vm = SettingsUi.Vm.Audio;
        var page = SettingsUi.Find<AudioSettingsView>(window);
        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.RefreshDevicesCommand));
        await SettingsUi.PumpUntil(() => vm.AvailableDevices.Count > 0);
        Assert.NotEmpty(vm.AvailableDevices);
        var picker = SettingsUi.Find<FlyoutPicker>(page, p => p.ItemsSource == vm.AvailableDevices);
        Assert.Contains(picker.SelectedItem, vm.AvailableDevices);
        Assert.Contains(picker.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.SelectedDevice!.Name);

        // Whisper mode on the page, saved through SettingsViewModel's Audio slice.
        var settings = UiSession.Services.GetRequiredService<ISettingsService>();
        var stored = (await settings.LoadAsync()).WhisperModeEnabled;
        var header = UiSession.Services.GetRequiredService<BrasaVik.Abstractions.Localization.ILocalizationService>().GetString("settings.audio.whisperMode");
        SettingsUi.Click(SettingsUi.Find<SettingsRow>(page, r => r.Header == header).GetVisualDescendants().OfType<ToggleSwitch>().Single());
        Assert.True(vm.IsDirty);
        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.SavePageCommand));
        await SettingsUi.PumpUntil(() => !vm.IsDirty);
        Assert.Equal(!stored, (await settings.LoadAsync()).WhisperModeEnabled);
    });

    [Fact]
    public Task Turning_on_noise_suppression_without_its_model_asks_before_any_download() => UiSession.RunAsync(async () =>
    {
        var window = await ConfigPagesTests.OpenConfigAsync(2);
        var vm = SettingsUi.Vm.Audio;
        // Requests to other machines go to this proxy, which never answers.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var direct = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}", BypassOnLocal: true);
        try
        {
            using var opened = new OpenedWindows();
            var loc = UiSession.Services.GetRequiredService<BrasaVik.Abstractions.Localization.ILocalizationService>();
            var header = loc.GetString("settings.audio.noiseSuppression");
            var toggle = SettingsUi.Find<SettingsRow>(window, r => r.Header == header).GetVisualDescendants().OfType<ToggleSwitch>().Single();
            SettingsUi.Click(toggle);
            var ask = await opened.WaitAsync<Window>(w => w.Title == loc.GetString("dialog.deepFilter.consent.title"));
            Assert.False(proxy.Pending());
            SettingsUi.Click(SettingsUi.Find<Button>(ask, b => b.Content as string == loc.GetString("common.cancel")));
            await SettingsUi.PumpUntil(() => !ask.IsVisible);
            Assert.False(vm.DeepFilterEnabled);
            Assert.False(toggle.IsChecked);
            Assert.False(vm.IsDirty);
        }
        finally
        {
            HttpClient.DefaultProxy = direct;
            proxy.Stop();
        }
    });
}

public class AccountPageTests
{
    [Fact]
    public Task Account_page_shows_the_device_and_the_licence_server_refusal_leaves_the_free_tier() => UiSession.RunAsync(async () =>
    {
        var settings = UiSession.Services.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        s.PlatformAccount ??= new PlatformAccountSettings();
        s.PlatformAccount.RegisteredDeviceId = "dev_7f3a9c";
        s.CloudSyncEnabled = false;
        await settings.SaveAsync(s, "Test", SettingsChangeKind.All);

        var window = await SettingsUi.OpenAsync();
        await SettingsUi.GoAsync(window, "Account");
        var vm = SettingsUi.Vm.Account;
        var page = SettingsUi.Find<AccountSettingsView>(window);
        await SettingsUi.PumpUntil(() => vm.DeviceId == "dev_7f3a9c");
        string Texts() => string.Join("\n", page.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
        Assert.Contains("INS_7F3A9C", Texts());
        Assert.True(SettingsUi.Find<Button>(page, b => b.Command == vm.SignInCommand).IsEffectivelyVisible);

        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.CopyDeviceIdCommand));
        await SettingsUi.PumpUntil(() => vm.ShowDeviceIdCopied);
        Assert.Equal("INS_7F3A9C", await window.Clipboard!.TryGetTextAsync());

        // A key typed into the page goes to the licence server, which refuses: the tier stays free.
        var free = vm.TierDisplay;
        SettingsUi.Find<TextBox>(page, t => t.PlaceholderText == "XXXX-XXXX-XXXX-XXXX").Text = "ABCD-EFGH-IJKL-MNOP";
        SettingsUi.Click(SettingsUi.ButtonFor(page, vm.ActivateLicenseCommand));
        await SettingsUi.PumpUntil(() => !vm.IsActivatingLicense && vm.LicenseMessage != "", 30_000);
        Assert.True(vm.IsLicenseError);
        Assert.False(vm.IsLicenseActivated);
        Assert.Equal(free, vm.TierDisplay);
        Assert.Contains(vm.LicenseMessage, Texts());
        Assert.Equal("free", (await settings.LoadAsync()).PlatformAccount!.TierSource);
        await SettingsUi.GoAsync(window, "Home");
    });
}
