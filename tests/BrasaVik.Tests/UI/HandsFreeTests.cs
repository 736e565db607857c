using System.Collections.Concurrent;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Context;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Pipeline;
using BrasaVik.Core.WakeWord;
using BrasaVik.Tests.Asr;
using BrasaVik.Tests.Audio;
using BrasaVik.Tests.Pipeline;
using BrasaVik.UI;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.UI;

/// <summary>Windows the program opens, as they open (class handler on Window's opened event).</summary>
public sealed class OpenedWindows : IDisposable
{
    private readonly List<Window> _opened = [];
    private readonly IDisposable _handler;

    /// <summary>
    /// The class handler records every Window opened while this instance lives. Windows opened
    /// before construction are never recorded, so create it before the action that opens the
    /// dialog.
    /// </summary>
    public OpenedWindows() => _handler = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _opened.Add(w));

    public async Task<T> WaitAsync<T>(Func<T, bool>? match = null) where T : Window
    {
        // 400 polls of 25 ms give about ten seconds before the TimeoutException.
        for (var i = 0; i < 400; i++)
        {
            // Opening happens on the UI dispatcher, so queued jobs must run before a new window
            // can show up in the list.
            Dispatcher.UIThread.RunJobs();
            // LastOrDefault returns the most recently opened match. A second dialog of the same
            // type is picked over the first once it has opened.
            if (_opened.OfType<T>().LastOrDefault(w => match?.Invoke(w) ?? true) is { } w) return w;
            await Task.Delay(25);
        }
        throw new TimeoutException($"no {typeof(T).Name} opened");
    }

    public void Dispose()
    {
        _handler.Dispose();
        // Only windows still visible are closed, so windows a test already closed are skipped.
        foreach (var w in _opened.Where(w => w.IsVisible)) w.Close();
    }

    public static async Task UntilAsync(Func<bool> done, int seconds = 20)
    {
        // Polls until done or the deadline, 20 seconds by default. The final Assert re-evaluates
        // the condition, so a timeout fails the test rather than throwing.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(done());
    }

    public static void Click(Control root, Func<Button, bool> match)
    {
        // First throws if no realized button matches, so the button must already be in the visual
        // tree.
        var button = root.GetVisualDescendants().OfType<Button>().First(match);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    public static string Texts(Control root) =>
        string.Join("\n", root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
}

/// <summary>
/// Tests in the "AlsaMic" collection run one at a time and share the microphone fixture.
/// </summary>
[Collection("AlsaMic")]
public class HandsFreeTests(AlsaMicFixture mic)
{
    private static async Task<AppSettings> SetAsync(Action<AppSettings> change)
    {
        // Loads, changes and saves the whole settings object, then returns the saved instance.
        var settings = UiSession.Services.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        change(s);
        await settings.SaveAsync(s);
        return s;
    }

    /// <summary>The program's Hands-free page, loaded, shown in a window of its own.</summary>
    internal static async Task<(HandsFreeSettingsViewModel Page, Window Window)> ShowPageAsync()
    {
        var page = UiSession.Services.GetRequiredService<HandsFreeSettingsViewModel>();
        await page.LoadAsync();
        // The page needs a window of its own so it has a visual tree to search and click in.
        var window = new Window { Content = new HandsFreeSettingsView { DataContext = page } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (page, window);
    }

    // The pocketsphinx model stands as the Vosk model (README).
    private static void LinkVoskModel()
    {
        var models = Directory.CreateDirectory(UiSession.Services.GetRequiredService<IStoragePathResolver>().ModelsDirectory).FullName;
        var link = Path.Combine(models, VoskModelManager.ModelDirName);
        // An existing directory or link is left as it is, so repeated runs don't fail on the link.
        if (!Directory.Exists(link)) Directory.CreateSymbolicLink(link, "/usr/share/pocketsphinx/model/en-us");
    }

    [Fact]
    public Task Turning_hands_free_on_saves_it_and_starts_the_wake_word() => UiSession.RunAsync(async () =>
    {
        _ = mic;
        var sp = UiSession.Services;
        LinkVoskModel();
        // Starts from disabled so the toggle below turns hands-free on.
        await SetAsync(s => s.WakeWord.Enabled = false);
        var wake = sp.GetRequiredService<IWakeWordService>();
        var (vm, window) = await ShowPageAsync();
        try
        {
            // The first ToggleSwitch on the page is taken to be the hands-free switch. Reordering
            // the view would toggle a different setting.
            var toggle = window.GetVisualDescendants().OfType<ToggleSwitch>().First();
            ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(toggle)).Toggle();
            // Toggling only marks the page dirty. Nothing is stored until Save.
            Assert.True(vm.IsDirty);
            OpenedWindows.Click(window, b => b.Command == vm.SaveCommand);
            // The wake word starts asynchronously after the save, so its state is polled.
            await OpenedWindows.UntilAsync(() => wake.State == WakeWordState.Listening);
            Assert.True((await sp.GetRequiredService<ISettingsService>().LoadAsync()).WakeWord.Enabled);
            Assert.False(vm.IsDirty);

            ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(toggle)).Toggle();
            OpenedWindows.Click(window, b => b.Command == vm.SaveCommand);
            await OpenedWindows.UntilAsync(() => wake.State == WakeWordState.Stopped);
            Assert.False((await sp.GetRequiredService<ISettingsService>().LoadAsync()).WakeWord.Enabled);
        }
        finally
        {
            window.Close();
            // Stopping in finally keeps a failed assertion from leaving the wake word listening
            // for later tests.
            await wake.StopAsync();
        }
    });

    [Fact]
    public Task The_page_edits_the_schedule_and_adds_a_favourite_through_its_dialogs() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        var settings = sp.GetRequiredService<ISettingsService>();
        using var windows = new OpenedWindows();
        var (vm, window) = await ShowPageAsync();
        vm.WakeWordEnabled = true;
        // Lets bindings catch up before the page's buttons are searched.
        Dispatcher.UIThread.RunJobs();

        OpenedWindows.Click(window, b => b.Command == vm.EditScheduleCommand);
        var schedule = await windows.WaitAsync<WakeWordScheduleDialog>();
        var days = (WakeWordScheduleViewModel)schedule.DataContext!;
        days.DefaultStartTime = "10:00";
        days.DefaultEndTime = "16:00";
        // Only Sunday changes. The asserts below expect an override entry for Sunday and none for
        // untouched days such as Monday.
        days.Days.Single(d => d.Day == DayOfWeek.Sunday).IsEnabled = false;
        // The button is matched by its "Save" text, so renaming it breaks the test.
        OpenedWindows.Click(schedule, b => b.Content as string == "Save");
        // The dialog's result reaches the page asynchronously and only marks it dirty.
        await OpenedWindows.UntilAsync(() => vm.IsDirty);
        await vm.SaveCommand.ExecuteAsync(null);
        var saved = (await settings.LoadAsync()).WakeWord.Schedule;
        Assert.True(saved.Enabled);
        Assert.Equal(("10:00", "16:00"), (saved.DefaultStartTime, saved.DefaultEndTime));
        Assert.False(saved.DayOverrides[(int)DayOfWeek.Sunday].Enabled);
        Assert.False(saved.DayOverrides.ContainsKey((int)DayOfWeek.Monday));
        // Read back: the dialog opens again on the saved hours.
        OpenedWindows.Click(window, b => b.Command == vm.EditScheduleCommand);
        // Without the filter, the first dialog is still in the list and would be returned at once.
        var again = await windows.WaitAsync<WakeWordScheduleDialog>(d => d != schedule);
        var read = (WakeWordScheduleViewModel)again.DataContext!;
        Assert.Equal(("10:00", "16:00", false), (read.DefaultStartTime, read.DefaultEndTime, read.Days.Single(d => d.Day == DayOfWeek.Sunday).IsEnabled));
        again.Close();

        OpenedWindows.Click(window, b => b.Command == vm.ManageFavoritesCommand);
        var favourites = await windows.WaitAsync<FavoritesManagementDialog>();
        var fav = (VoiceFavoritesViewModel)favourites.DataContext!;
        fav.ShowAddFavoriteCommand.Execute(null);
        fav.SetAddModeManualCommand.Execute(null);
        fav.ManualAppIdentifier = "gedit";
        fav.ManualAppName = "Text Editor";
        await fav.ConfirmAddCommand.ExecuteAsync(null);
        Assert.Contains(await sp.GetRequiredService<IAppFavoritesService>().GetAllAsync(), f => f.AppIdentifier == "gedit");
        Assert.Contains(fav.Favorites, f => f.DisplayName == "Text Editor");
        favourites.Close();
        // Restores the wake word to off so later tests don't start with it on.
        vm.WakeWordEnabled = false;
        vm.Schedule = new WakeWordSchedule();   // no schedule pauses the other tests' wake word
        await vm.SaveCommand.ExecuteAsync(null);
        window.Close();
    });

    [Fact]
    public Task A_favourite_and_a_custom_word_added_on_the_page_reach_the_wake_word_grammar() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        LinkVoskModel();
        await SetAsync(s => s.WakeWord.VoiceCommandsEnabled = true);
        var mappings = sp.GetRequiredService<ICommandMappingService>();
        // "open <app>" (an app chosen by name: the "auto" app) and "type <text>".
        await mappings.AddMappingAsync(new CommandMapping { SpokenPhrase = "open", ActionType = CommandActionType.OpenApp, ActionParamsJson = "{\"AppIdentifier\":\"auto\"}" });
        // "{text}" in the phrase fills "{text}" in the parameters. The assertion below expects
        // {"Text":"umbrella"} for "Type umbrella.".
        await mappings.AddMappingAsync(new CommandMapping { SpokenPhrase = "type {text}", ActionType = CommandActionType.SendKeys, ActionParamsJson = "{\"Text\":\"{text}\"}", IsParameterized = true });
        var wake = sp.GetRequiredService<IWakeWordService>();
        await wake.StartAsync();
        var heard = new ConcurrentQueue<WakeWordDetectedEventArgs>();
        // Only Command triggers are queued; other detections are ignored.
        EventHandler<WakeWordDetectedEventArgs> onHeard = (_, e) => { if (e.TriggerType == WakeWordTriggerType.Command) heard.Enqueue(e); };
        wake.WakeWordDetected += onHeard;
        using var windows = new OpenedWindows();
        var (page, window) = await ShowPageAsync();
        page.WakeWordEnabled = true;
        Dispatcher.UIThread.RunJobs();
        try
        {
            // A favourite added on the page ("true": nothing happens if the program opens it) and a word added in
            // the custom vocabulary section's dialog.
            OpenedWindows.Click(window, b => b.Command == page.ManageFavoritesCommand);
            var favourites = await windows.WaitAsync<FavoritesManagementDialog>();
            var fav = (VoiceFavoritesViewModel)favourites.DataContext!;
            fav.ShowAddFavoriteCommand.Execute(null);
            fav.SetAddModeManualCommand.Execute(null);
            (fav.ManualAppIdentifier, fav.ManualAppName) = ("true", "Calculator");
            await fav.ConfirmAddCommand.ExecuteAsync(null);
            favourites.Close();
            // The dialog's Add button is found by page.CustomVocabulary's command. That works only
            // because the section and the dialog share this view model.
            Assert.Same(page.CustomVocabulary, window.GetVisualDescendants().OfType<CustomVocabularySection>().Single().DataContext);
            page.CustomVocabulary!.ManageVocabularyCommand.Execute(null);   // the section's "Manage"
            var vocabulary = await windows.WaitAsync<VocabularyManagementDialog>();
            page.CustomVocabulary!.InputText = "umbrella";
            OpenedWindows.Click(vocabulary, b => b.Command == page.CustomVocabulary.AddWordsCommand);
            await OpenedWindows.UntilAsync(() => page.CustomVocabulary.Entries.Any(e => e.Word == "umbrella"));
            vocabulary.Close();

            // HearAsync returns null if no command was heard at all, and Contains on null fails.
            Assert.Contains("\"AppIdentifier\":\"true\"", (await HearAsync("Open calculator.", heard, "\"AppIdentifier\":\"true\""))?.MappedOutput?.ActionParamsJson);
            Assert.Equal("{\"Text\":\"umbrella\"}", (await HearAsync("Type umbrella.", heard, "umbrella"))?.MappedOutput?.ActionParamsJson);
        }
        finally
        {
            window.Close();
            await page.CancelCommand.ExecuteAsync(null);
            wake.WakeWordDetected -= onHeard;
            await wake.StopAsync();
            // Removes every mapping with these two phrases, which are the ones this test added.
            foreach (var m in (await mappings.GetMappingsAsync()).Where(m => m.SpokenPhrase is "open" or "type {text}"))
                await mappings.DeleteMappingAsync(m.Id);
            await SetAsync(s => s.WakeWord.VoiceCommandsEnabled = false);
        }
    });

    /// <summary>
    /// Says the phrase up to three times until a command whose parameters hold <paramref name="expected"/> is heard:
    /// under load the stand-in may drop a word or hear another word of the grammar.
    /// </summary>
    private async Task<WakeWordDetectedEventArgs?> HearAsync(string text, ConcurrentQueue<WakeWordDetectedEventArgs> heard, string expected)
    {
        WakeWordDetectedEventArgs? last = null;
        for (int i = 0; i < 3; i++)
        {
            // Each attempt starts with an empty queue, so detections left over from the previous
            // utterance aren't matched.
            heard.Clear();
            mic.Speak(AlsaMicFixture.Speech(text));
            // Each attempt waits 12 seconds, polling every 200 ms. Three failed attempts take
            // about 36 seconds.
            for (var end = DateTime.UtcNow.AddSeconds(12); DateTime.UtcNow < end;)
            {
                await Task.Delay(200);
                while (heard.TryDequeue(out var e))
                    if ((last = e).MappedOutput?.ActionParamsJson?.Contains(expected) == true) return e;
            }
        }
        return last;
    }
}

// Starts PortAudio (audio checks): only once the ALSA microphone stand-in is set up.
[Collection("AlsaMic")]
public class CommandMappingsGateTests
{
    [Fact]
    public Task Free_tier_gets_the_pro_required_gate_and_the_mappings_stay_locked() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        var settings = sp.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        // The tier is saved before the manager opens, so the program reads "free".
        s.PlatformAccount = new PlatformAccountSettings { Tier = "free" };
        await settings.SaveAsync(s);
        var mappings = sp.GetRequiredService<ICommandMappingService>();
        // The count taken here is compared at the end to prove the locked dialog added nothing.
        var before = (await mappings.GetMappingsAsync()).Count;
        using var windows = new OpenedWindows();

        // The tray's "Manage voice commands" on the free tier: the settings window on Hands-free, and the gate.
        ((App)Application.Current!).ShowVoiceCommandsManager();
        var gate = await windows.WaitAsync<ConfirmationDialog>();
        Assert.Contains("Pro required", gate.Title + OpenedWindows.Texts(gate));
        Assert.True(sp.GetRequiredService<SettingsViewModel>().IsHandsFreeSelected);
        gate.Close();

        // The page's own button opens the mappings dialog read-only.
        var page = await windows.WaitAsync<SettingsWindow>();
        var handsFree = sp.GetRequiredService<HandsFreeSettingsViewModel>();
        await handsFree.LoadAsync();
        Assert.True(handsFree.IsCommandsLocked);
        // More than one button can carry this command; only the visible one is waited for and
        // clicked.
        await OpenedWindows.UntilAsync(() => page.GetVisualDescendants().OfType<Button>().Any(b => b.Command == handsFree.ManageCommandMappingsCommand && b.IsEffectivelyVisible));
        OpenedWindows.Click(page, b => b.Command == handsFree.ManageCommandMappingsCommand && b.IsEffectivelyVisible);
        var dialog = await windows.WaitAsync<CommandMappingsDialog>();
        var vm = (CommandMappingsViewModel)dialog.DataContext!;
        Assert.Contains("Voice commands need Pro.", OpenedWindows.Texts(dialog));
        Assert.All(new ICommand[] { vm.StartAddMappingCommand, vm.AddGroupCommand, vm.ImportBundleCommand, vm.ExportBundleCommand },
            c => Assert.False(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Command == c).IsEffectivelyEnabled));
        // Running the command directly bypasses the disabled button. The view model itself must
        // refuse and set ValidationError.
        vm.StartAddMappingCommand.Execute(null);
        Assert.False(vm.IsEditing);
        Assert.Contains("Pro", vm.ValidationError);
        Assert.Equal(before, (await mappings.GetMappingsAsync()).Count);
        dialog.Close();
    });
}

// Starts PortAudio (audio checks): only once the ALSA microphone stand-in is set up.
[Collection("AlsaMic")]
public class CommandTemplatesTests
{
    /// <summary>On a Pro account (set by the test, restored after), opens the Hands-free page's mappings dialog and runs <paramref name="body"/> on it.</summary>
    internal static async Task WithProMappingsDialogAsync(Func<OpenedWindows, CommandMappingsDialog, CommandMappingsViewModel, Task> body)
    {
        var sp = UiSession.Services;
        var settings = sp.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        // The previous account is kept so finally can restore it even if body throws.
        var account = s.PlatformAccount;
        s.PlatformAccount = new PlatformAccountSettings { Tier = "pro" };
        await settings.SaveAsync(s);
        using var windows = new OpenedWindows();
        try
        {
            var (page, window) = await HandsFreeTests.ShowPageAsync();
            OpenedWindows.Click(window, b => b.Command == page.ManageCommandMappingsCommand);
            var dialog = await windows.WaitAsync<CommandMappingsDialog>();
            await body(windows, dialog, (CommandMappingsViewModel)dialog.DataContext!);
            // On failure these closes are skipped, and disposing OpenedWindows closes whatever is
            // still visible.
            dialog.Close();
            window.Close();
        }
        finally
        {
            s.PlatformAccount = account;
            await settings.SaveAsync(s);
        }
    }

    [Fact]
    public Task Pro_adds_a_template_from_the_mappings_dialog_as_a_voice_command() => UiSession.RunAsync(() =>
        WithProMappingsDialogAsync(async (windows, dialog, mappingsVm) =>
        {
            Assert.False(mappingsVm.IsCommandsLocked);
            OpenedWindows.Click(dialog, b => b.Command == mappingsVm.OpenTemplatesCommand);
            var templates = await windows.WaitAsync<CommandTemplatesDialog>();
            var vm = (CommandTemplatesViewModel)templates.DataContext!;
            // Templates load asynchronously. A row without a conflict and with a group is needed
            // so adding it creates a new mapping and the group check means something.
            await OpenedWindows.UntilAsync(() => vm.FilteredTemplates.Any(r => !r.HasConflict && r.SuggestedGroup.Length > 0));
            var row = vm.FilteredTemplates.First(r => !r.HasConflict && r.SuggestedGroup.Length > 0);
            await vm.AddTemplateCommand.ExecuteAsync(row);
            // Once the phrase exists as a mapping, the row reports a conflict.
            Assert.True(row.HasConflict);
            var mappings = UiSession.Services.GetRequiredService<ICommandMappingService>();
            // Single also proves the template was added exactly once.
            var added = Assert.Single(await mappings.GetMappingsAsync(), m => m.SpokenPhrase == row.SpokenPhrase);
            Assert.Equal(row.SuggestedGroup, (await mappings.GetGroupsAsync()).Single(g => g.Id == added.GroupId).Name);
            templates.Close();
            await OpenedWindows.UntilAsync(() => mappingsVm.Groups.Any(g => g.Mappings.Any(m => m.SpokenPhrase == row.SpokenPhrase)));
        }));

    [Fact]
    public Task Adding_a_mapping_while_the_app_mode_is_already_auto_targets_the_focused_app() => UiSession.RunAsync(() =>
        WithProMappingsDialogAsync((windows, dialog, vm) =>
        {
            // The user switches modes back to "Focused app" and cancels before adding a command.
            OpenedWindows.Click(dialog, b => b.Command == vm.StartAddMappingCommand);
            vm.SetAppModeSelectCommand.Execute(null);
            vm.SetAppModeAutoCommand.Execute(null);
            OpenedWindows.Click(dialog, b => b.Command == vm.CancelEditCommand);
            OpenedWindows.Click(dialog, b => b.Command == vm.StartAddMappingCommand);
            // After a cancelled edit, a new add starts at mode 0 with "auto", whatever the
            // cancelled edit chose.
            Assert.Equal((0, "auto"), (vm.AppSelectionMode, vm.EditAppIdentifier));
            OpenedWindows.Click(dialog, b => b.Command == vm.CancelEditCommand);
            return Task.CompletedTask;
        }));
}

// Starts PortAudio (audio checks): only once the ALSA microphone stand-in is set up.
[Collection("AlsaMic")]
public class VoiceCommandBundleTests
{
    [Fact]
    public Task Pro_exports_a_bundle_and_its_import_adds_the_commands_back() => UiSession.RunAsync(() =>
        CommandTemplatesTests.WithProMappingsDialogAsync(async (windows, dialog, vm) =>
        {
            var mappings = UiSession.Services.GetRequiredService<ICommandMappingService>();
            // Added without a group, so after import it is expected among UngroupedMappings.
            await mappings.AddMappingAsync(new CommandMapping { SpokenPhrase = "bundle round trip", ActionType = CommandActionType.KeyCombo, ActionParamsJson = "{\"Key\":\"b\",\"Modifiers\":[\"Ctrl\"]}" });
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "voice-commands.json");
            try
            {
                // Export and import both get this file instead of a picker.
                vm.PickBundleFileAction = _ => Task.FromResult<string?>(file);   // the desktop's file pickers answer with the test's file
                OpenedWindows.Click(dialog, b => b.Command == vm.ExportBundleCommand);
                // Export runs asynchronously; the file is read only after the command finishes.
                await OpenedWindows.UntilAsync(() => !vm.ExportBundleCommand.IsRunning);
                Assert.Contains("bundle round trip", File.ReadAllText(file));
                // Deleting before import means the import must recreate the mapping. Single below
                // also shows it wasn't duplicated.
                await mappings.DeleteMappingAsync((await mappings.GetMappingsAsync()).Single(m => m.SpokenPhrase == "bundle round trip").Id);

                OpenedWindows.Click(dialog, b => b.Command == vm.ImportBundleCommand);
                var selection = await windows.WaitAsync<ImportSelectionDialog>();
                OpenedWindows.Click(selection, b => b.Name == "ImportButton");
                await OpenedWindows.UntilAsync(() => !vm.ImportBundleCommand.IsRunning);
                Assert.Single(await mappings.GetMappingsAsync(), m => m.SpokenPhrase == "bundle round trip");
                Assert.Contains(vm.UngroupedMappings, m => m.SpokenPhrase == "bundle round trip");
            }
            finally
            {
                foreach (var m in (await mappings.GetMappingsAsync()).Where(m => m.SpokenPhrase == "bundle round trip"))
                    await mappings.DeleteMappingAsync(m.Id);
            }
        }));
}

public class InjectionRulesTests
{
    [Fact]
    public Task An_added_app_rule_is_saved_and_the_injection_uses_its_mode() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        var settings = sp.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        // Auto with no rules, so exactly one rule exists after the save and "xterm" falls back to
        // Auto.
        s.TextInjectionMode = TextInjectionMode.Auto;
        s.TextInjectionRules = [];
        await settings.SaveAsync(s);
        using var windows = new OpenedWindows();

        var general = sp.GetRequiredService<GeneralSettingsViewModel>();
        // The command completes when the dialog closes. Its task is awaited after the close below.
        var closed = general.ManageInjectionRulesCommand.ExecuteAsync(null);
        var dialog = await windows.WaitAsync<InjectionRulesDialog>();
        var vm = (InjectionRulesViewModel)dialog.DataContext!;
        OpenedWindows.Click(dialog, b => b.Command == vm.StartAddRuleCommand);
        var form = dialog.GetVisualDescendants().OfType<Border>().First(b => b.Name == "EditFormPanel");
        Assert.True(form.IsEffectivelyVisible);
        // The first TextBox in the form is taken to be the app identifier field.
        form.GetVisualDescendants().OfType<TextBox>().First().Text = "gedit";
        var paste = form.GetVisualDescendants().OfType<RadioButton>().First(b => b.Command == vm.SetEditModeClipboardPasteCommand);
        // A real press and release at (4,4) inside the radio button, converted to dialog
        // coordinates, goes through its own click handling.
        dialog.MouseDown(paste.TranslatePoint(new Point(4, 4), dialog)!.Value, MouseButton.Left);
        dialog.MouseUp(paste.TranslatePoint(new Point(4, 4), dialog)!.Value, MouseButton.Left);
        Assert.True(vm.IsEditModeClipboardPaste);
        OpenedWindows.Click(form, b => b.Command == vm.SaveRuleCommand);
        // The save reaches settings asynchronously, so the stored rules are polled.
        await OpenedWindows.UntilAsync(() => settings.LoadSync().TextInjectionRules?.Count == 1);
        var rule = settings.LoadSync().TextInjectionRules![0];
        Assert.Equal(("gedit", TextInjectionMode.ClipboardPaste, true), (rule.AppIdentifier, rule.Mode, rule.IsEnabled));
        dialog.Close();
        await closed;
        Assert.Equal(1, general.InjectionRuleCount);

        // The pipeline's delivery reads the saved rules: text for gedit is injected with the rule's mode.
        var mode = await InjectedModeAsync(settings, "gedit");
        Assert.Equal(TextInjectionMode.ClipboardPaste, mode);
        Assert.Equal(TextInjectionMode.Auto, await InjectedModeAsync(settings, "xterm"));
    });

    private static async Task<TextInjectionMode?> InjectedModeAsync(ISettingsService settings, string process)
    {
        var capture = Fake<IAudioCaptureService>.New();
        var factory = Fake<IAsrServiceFactory>.New();
        var asr = Fake<IAsrService>.New();
        var inject = Fake<ITextInjectionService>.New();
        var context = Fake<IContextHarvester>.New();
        EventHandler<AudioDataEventArgs>? audio = null;
        // "add_AudioDataAvailable" is the event's add accessor. Keeping the handler lets the test
        // push audio into the pipeline.
        capture.Fake.On["add_AudioDataAvailable"] = a => { audio = (EventHandler<AudioDataEventArgs>)a[0]!; return null; };
        factory.Fake.On["GetServiceAsync"] = _ => Task.FromResult(asr.Obj);
        asr.Fake.On["TranscribeAsync"] = _ => Task.FromResult(new TranscriptionResult("hello world", "en", TimeSpan.FromSeconds(1)));
        inject.Fake.On["InjectTextAsync"] = _ => Task.FromResult(true);
        context.Fake.On["GetCurrentContextAsync"] = _ => Task.FromResult(new BrasaVik.Abstractions.Context.AppContext(process, "doc", "", process, "text"));
        // A clean dictation setup carrying the rules as the program saved them.
        var saved = new AppSettings { AiRefinementEnabled = false, SoundEffectsEnabled = false, TextInjectionRules = (await settings.LoadAsync()).TextInjectionRules };
        using var pipeline = new PipelineOrchestrator(capture.Obj, factory.Obj, Fake<ILlmRefinementService>.New().Obj, inject.Obj,
            Fake<IOverlayService>.New().Obj, new FakeSettings(saved), NullLogger<PipelineOrchestrator>.Instance, NullLoggerFactory.Instance,
            new PipelineDebugCapture(NullLogger<PipelineDebugCapture>.Instance), contextHarvester: context.Obj);
        await pipeline.StartRecordingAsync();
        for (var i = 0; i < 10; i++)
            audio!(null, new AudioDataEventArgs { PcmData = Enumerable.Range(0, 3200).Select(j => (byte)(j % 7 * 30)).ToArray(), Timestamp = TimeSpan.FromMilliseconds(i * 100) });
        await pipeline.StopRecordingAndProcessAsync();
        // Single requires exactly one injection. Its fifth argument is read as the mode the
        // pipeline chose.
        return (TextInjectionMode?)inject.Fake.Calls.Single(c => c.Name == "InjectTextAsync").Args[4];
    }
}
