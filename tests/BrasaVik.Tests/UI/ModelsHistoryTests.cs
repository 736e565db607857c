using System.Reflection;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.UI;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.Tests.UI;

/// <summary>
/// xUnit runs the classes of one collection one after another, so these tests never overlap the
/// others that share the session's App and settings.
/// </summary>
[Collection("AlsaMic")]
public class ModelsHistoryTests
{
    /// <summary>Opens the settings window on a tab and returns its view model once the page is shown.</summary>
    internal static async Task<(SettingsViewModel Vm, Window Window)> OpenTabAsync(int tab)
    {
        var app = (App)Application.Current!;
        app.ShowSettingsWindow();
        // Polls for up to 200 × 50 ms = 10 s and pumps the UI dispatcher each turn. It returns
        // even if the window never showed.
        for (var i = 0; i < 200 && !app.IsSettingsWindowVisible; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        var vm = UiSession.Services.GetRequiredService<SettingsViewModel>();
        vm.SelectTabCommand.Execute(tab);
        Dispatcher.UIThread.RunJobs();
        // The window is reachable only through App's private field. If that field is renamed, the
        // lookup yields null here.
        var window = typeof(App).GetField("_settingsWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app) as Window;
        return (vm, window!);
    }

    /// <summary>Clicks the button in <paramref name="root"/> bound to <paramref name="command"/> through its automation peer.</summary>
    internal static void Click(Visual root, System.Windows.Input.ICommand command)
    {
        // More than one button can be bound to the same command, so only a visible one is taken.
        // First throws if there is none.
        var button = root.GetVisualDescendants().OfType<Button>().First(b => b.Command == command && b.IsEffectivelyVisible);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        // Runs the jobs the command posted, so callers see its effect on return.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Sets the account tier the way the account sync stores it.</summary>
    internal static async Task SetTierAsync(string tier, string source)
    {
        var settings = UiSession.Services.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        // A fresh settings file may have no account section yet.
        s.PlatformAccount ??= new PlatformAccountSettings();
        s.PlatformAccount.Tier = tier;
        s.PlatformAccount.TierSource = source;
        await settings.SaveAsync(s, "Test", SettingsChangeKind.AccountInfo);
        var whisper = UiSession.Services.GetRequiredService<WhisperModelSettingsViewModel>();
        // Waits until the Whisper page reflects the stored tier. For "pro" either the Pro or the
        // trial flag counts; any other tier must clear both.
        await Until(() => (whisper.IsProTier || whisper.IsTrialPro) == (tier == "pro"));
    }

    internal static async Task Until(Func<bool> done)
    {
        // Up to 800 × 25 ms = 20 s. It never asserts, so callers check the outcome themselves.
        for (var i = 0; i < 800 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
    }

    [Fact]
    public Task Picking_global_default_models_saves_the_ids_and_reloads_the_lifecycle_manager() => UiSession.RunAsync(async () =>
    {
        var (vm, window) = await OpenTabAsync(2);
        var view = window.GetVisualDescendants().OfType<GlobalDefaultModelsView>().Single();
        var page = (GlobalDefaultModelsViewModel)view.DataContext!;
        await Until(() => page.AsrModels.Count > 0 && page.TextModels.Count > 0);
        // The picks must differ from the current ones, or HasChanges stays false. First throws if
        // a list has only one on-device model.
        var asr = page.AsrModels.First(m => m.Category == ModelCategory.OnDevice && m != page.SelectedAsrModel);
        var text = page.TextModels.First(m => m.Category == ModelCategory.OnDevice && m != page.SelectedTextModel);
        // The manager holds the settings it last read; only a reload makes it see the new picks.
        var manager = UiSession.Services.GetRequiredService<IModelLifecycleManager>();
        // Loading first makes the manager read the old settings. A match at the end can then only
        // come from a reload after the save.
        await manager.EnsureLoadedAsync(ManagedModelKind.Whisper);
        page.SelectedAsrModel = asr;
        page.SelectedTextModel = text;
        Assert.True(page.HasChanges);
        await page.SaveCommand.ExecuteAsync(null);
        var saved = await UiSession.Services.GetRequiredService<ISettingsService>().LoadAsync();
        Assert.Equal(asr.ModelId, saved.ActiveSpeechRecognitionModelId);
        Assert.Equal(text.ModelId, saved.ActiveTextProcessingModelId);
        var loaded = (AppSettings?)manager.GetType().GetField("_settings", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager);
        Assert.NotNull(saved.SelectedAsrModelId);
        Assert.Equal(saved.SelectedAsrModelId, loaded?.SelectedAsrModelId);
        Assert.False(page.HasChanges);
    });

    [Fact]
    public Task Adding_a_custom_provider_stores_its_key_encrypted_and_lists_it() => UiSession.RunAsync(async () =>
    {
        await SetTierAsync("pro", "subscription");
        var (vm, window) = await OpenTabAsync(2);
        // Sub-tab 2 is the page that holds the custom provider view found below.
        vm.AiModelsSubTabIndex = 2;
        Dispatcher.UIThread.RunJobs();
        var view = window.GetVisualDescendants().OfType<ByokProviderSettingsView>().Single();
        var page = (ByokProviderSettingsViewModel)view.DataContext!;
        Click(view, page.AddProviderCommand);
        var item = page.Providers.Single(p => p.IsNew);
        item.Name = "Local LLM";
        item.ApiBaseUrl = "http://127.0.0.1:9/v1";
        item.ApiKey = "sk-test-123";
        item.NewModelId = "tiny-chat";
        item.NewModelType = "Text";
        // Lets the edited fields reach the view before its buttons are looked up and pressed.
        Dispatcher.UIThread.RunJobs();
        Click(view, item.AddModelCommand);
        Click(view, item.SaveCommand);
        // The save completes asynchronously; IsEditing clears once it is done.
        await Until(() => !item.IsEditing);

        var providers = UiSession.Services.GetRequiredService<IAiProviderService>();
        var stored = await providers.GetProviderAsync(item.Id);
        Assert.Equal("Local LLM", stored?.Name);
        // The stored extras hold only the encrypted key. GetApiKeyAsync returns the plain text.
        Assert.DoesNotContain("sk-test-123", stored!.Extras);
        Assert.Contains("encryptedApiKey", stored.Extras);
        Assert.Equal("sk-test-123", await providers.GetApiKeyAsync(item.Id));
        Assert.Equal(["tiny-chat"], (await providers.GetModelsAsync(item.Id)).Select(m => m.ModelId));
        // Reloading from the store shows that the key round-trips into a fresh item.
        await page.LoadProvidersAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(page.Providers, p => p.Id == item.Id && p.ApiKey == "sk-test-123");
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Local LLM" && t.IsEffectivelyVisible);
        await SetTierAsync("free", "free");
    });

    [Fact]
    public Task Custom_providers_and_their_models_stay_locked_on_the_free_tier() => UiSession.RunAsync(async () =>
    {
        await SetTierAsync("free", "free");
        var (vm, window) = await OpenTabAsync(2);
        vm.AiModelsSubTabIndex = 2;
        Dispatcher.UIThread.RunJobs();
        var view = window.GetVisualDescendants().OfType<ByokProviderSettingsView>().Single();
        var page = (ByokProviderSettingsViewModel)view.DataContext!;
        Assert.True(page.IsLocked);
        var add = view.GetVisualDescendants().OfType<Button>().First(b => b.Command == page.AddProviderCommand);
        Assert.False(add.IsEffectivelyEnabled);

        var defaults = vm.GlobalDefaults;
        // A locked pick is refused by the setter, which leaves the previous model in place.
        var byok = new ModelPickerItem(Guid.NewGuid(), "Custom", "Vendor", false, ModelCategory.Byok);
        var before = defaults.SelectedTextModel;
        defaults.SelectedTextModel = byok;
        Assert.Equal(before, defaults.SelectedTextModel);
    });

    [Theory]
    [InlineData("free", "free", false)]
    [InlineData("pro", "trial", true)]
    public Task On_device_models_beyond_the_free_ones_download_only_with_pro_or_trial(string tier, string source, bool unlocked) => UiSession.RunAsync(async () =>
    {
        await SetTierAsync(tier, source);
        var (vm, window) = await OpenTabAsync(2);
        vm.AiModelsSubTabIndex = 1;
        Dispatcher.UIThread.RunJobs();
        var view = window.GetVisualDescendants().OfType<OnDeviceModelsView>().Single();
        var page = (OnDeviceModelsViewModel)view.DataContext!;
        await page.RefreshAllCommand.ExecuteAsync(null);
        await Until(() => page.WhisperModels.Count > 0);
        // Lays out the list, so each model's row and its download button exist before Single
        // searches for them.
        view.UpdateLayout();
        Assert.Equal(!unlocked, page.IsLocked);
        // Only models that are not downloaded show a download button.
        foreach (var m in page.WhisperModels.Where(m => !m.IsDownloaded))
        {
            var download = view.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext == m && b.Command == m.DownloadCommand);
            // Rule: the button is enabled only with Pro or trial, or for a model of the free tier.
            Assert.Equal(unlocked || m.Info.Tier == "free", download.IsEffectivelyEnabled);
        }
        // The catalog must hold both kinds, or one branch of the rule above goes unchecked.
        Assert.Contains(page.WhisperModels, m => m.Info.Tier == "free");
        Assert.Contains(page.WhisperModels, m => m.Info.Tier != "free");
        await SetTierAsync("free", "free");
    });

    /// <summary>
    /// Distinct drops repeats of the same text and keeps the order shown.
    /// </summary>
    private static IEnumerable<string?> Shown(Visual root, string marker) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && t.Text?.Contains(marker) == true).Select(t => t.Text).Distinct();

    [Fact]
    public Task History_lists_pages_searches_and_deletes_stored_transactions() => UiSession.RunAsync(async () =>
    {
        var history = UiSession.Services.GetRequiredService<ITransactionHistoryService>();
        // The unique marker keeps records from other tests out of every match.
        var marker = "hist" + Guid.NewGuid().ToString("N")[..6];
        // Starting a minute ahead makes these 25 records the newest in the store. The 1 s steps
        // fix their order.
        var start = DateTime.UtcNow.AddMinutes(1);
        for (var i = 0; i < 25; i++)
            await history.SaveAsync(new TransactionRecord { TimestampUtc = start.AddSeconds(i), RawTranscription = $"raw {marker} {i:00}", FinalContent = $"{marker} note {i:00}",
                TotalDurationSeconds = 4.2, Metadata = { MatchedWorkspaceName = "Email" } });
        var (vm, window) = await OpenTabAsync(3);
        var page = vm.History;
        var view = window.GetVisualDescendants().OfType<HistorySettingsView>().Single();
        await Until(() => Shown(view, marker).Any());

        // Newest first, twenty to a page.
        Assert.Equal(Enumerable.Range(5, 20).Reverse().Select(i => $"{marker} note {i:00}"), Shown(view, marker + " note"));
        // Page 2 holds the remaining five, 04 down to 00. [^2..] takes the last two characters of
        // each text.
        Click(view, page.GoToNextPageCommand);
        await Until(() => page.CurrentPage == 2);
        Assert.Equal(["04", "03", "02", "01", "00"], Shown(view, marker + " note").Take(5).Select(t => t![^2..]));

        Click(view, page.GoToPreviousPageCommand);
        await Until(() => page.CurrentPage == 1);
        // The search box is the only visible TextBox, and setting its text filters the list.
        view.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsEffectivelyVisible).Text = $"{marker} note 17";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal([$"{marker} note 17"], Shown(view, marker + " note"));

        // Delete from the detail drawer, confirming the dialog.
        var row = page.FilteredRecords.Single();
        var detail = view.GetVisualDescendants().OfType<Button>().First(b => b.Command == page.OpenDrawerCommand && b.CommandParameter == row);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(detail)).Invoke();
        await Until(() => page.IsDrawerOpen);
        var drawerView = view.GetVisualDescendants().OfType<HistoryDetailDrawer>().Single();
        // Lays out the drawer so its texts and buttons exist.
        drawerView.UpdateLayout();
        // The drawer shows the entry's workspace, time and duration, and its first copy button copies the final text.
        foreach (var meta in new[] { "Email", row.TimestampDisplay, "4.2s" }) Assert.Contains(meta, Shown(drawerView, meta));
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(drawerView.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("copy-icon")))).Invoke();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal($"{marker} note 17", await window.Clipboard!.TryGetTextAsync());
        var delete = drawerView.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("delete-icon") && b.IsEffectivelyVisible);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(delete)).Invoke();
        // The confirmation opens as a window owned by the settings window.
        await Until(() => window.OwnedWindows.OfType<ConfirmationDialog>().Any());
        var dialog = window.OwnedWindows.OfType<ConfirmationDialog>().Single();
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(dialog.FindControl<Button>("ConfirmButton")!)).Invoke();
        await Until(() => !page.IsDrawerOpen);
        Assert.DoesNotContain(await history.GetRecentAsync(100), r => r.Id == row.Id);
        // The search for "note 17" is still active, so nothing matches any more.
        Assert.Empty(Shown(view, marker + " note"));
        page.SearchText = "";
        Dispatcher.UIThread.RunJobs();
        // 24 records remain. Page 1 shows the newest 20: 24 down to 4, without 17.
        Assert.Equal(Enumerable.Range(4, 21).Reverse().Where(i => i != 17).Select(i => $"{marker} note {i:00}"), Shown(view, marker + " note"));
        var left = await history.SearchAsync(marker, 100);
        // 25 saved minus the one deleted.
        Assert.Equal(24, left.Count);
        // The records lie in the future; they go, so other pages' "most recent" stay as they were.
        foreach (var r in left) await history.DeleteAsync(r.Id);
    });
}
