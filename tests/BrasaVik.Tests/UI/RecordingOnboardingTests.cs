using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Diagnostics;
using BrasaVik.Core.Services;
using BrasaVik.Core.ViewModels;
using BrasaVik.Core.ViewModels.Recording;
using BrasaVik.Tests.Asr;
using BrasaVik.UI;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Recording;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.UI;

[Collection("X11")]
public class CommandResultWindowTests
{
    [Fact]
    public Task The_command_result_renders_markdown_and_copies_it() => UiSession.RunAsync(async () =>
    {
        // Created before the window is shown, so WaitAsync can catch its opening.
        using var windows = new OpenedWindows();
        const string text = "# Summary\n\nShip **on Friday**:\n\n- tests\n- docs";
        ((App)Application.Current!).ShowCommandResult(text);
        var window = await windows.WaitAsync<CommandResultWindow>();
        var vm = (CommandResultViewModel)window.DataContext!;
        // The markdown renderer's types are reached by name and reflection; CTextBlock appears
        // once rendering is done.
        await OpenedWindows.UntilAsync(() => window.GetVisualDescendants().Any(v => v.GetType().Name == "CTextBlock"));
        var rendered = window.GetVisualDescendants().Where(v => v.GetType().Namespace?.StartsWith("ColorTextBlock") == true)
            .Select(v => v.GetType().GetProperty("Text")?.GetValue(v) as string).ToList();
        Assert.Contains("Summary", rendered);
        // No raw markdown syntax may survive rendering.
        Assert.DoesNotContain(rendered, t => t?.Contains("**") == true || t?.StartsWith('#') == true);

        OpenedWindows.Click(window, b => b.Command == vm.CopyCommand);
        await OpenedWindows.UntilAsync(() => vm.IsCopied);
        // Copy puts the markdown source on the clipboard, not the rendered text.
        Assert.Equal(text, await UiSession.Services.GetRequiredService<IClipboardService>().GetTextAsync());
        window.Close();
    });
}

// Starts PortAudio (audio checks): only once the ALSA microphone stand-in is set up.
[Collection("AlsaMic")]
public class DiagnosticReportDialogTests
{
    /// <summary>The platform's diagnostics endpoint as an in-process handler: keeps the upload and answers a reference.</summary>
    private sealed class Upload : HttpMessageHandler, IHttpClientFactory
    {
        public readonly List<(Uri Url, JsonDocument Body)> Received = [];
        /// <summary>
        /// disposeHandler is false, so disposing a client leaves this handler and its Received list
        /// alive.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false);
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The report arrives as gzipped JSON and is unpacked to check its content.
            await using var gzip = new GZipStream(await request.Content!.ReadAsStreamAsync(ct), CompressionMode.Decompress);
            Received.Add((request.RequestUri!, await JsonDocument.ParseAsync(gzip, cancellationToken: ct)));
            // The reference "DR-7" is checked in the success view below.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"referenceId":"DR-7","retentionDays":30}""") };
        }
    }

    [Fact]
    public Task The_diagnostic_dialog_steps_through_to_the_confirmation_and_sends() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        using var windows = new OpenedWindows();
        var owner = new Window();
        owner.Show();
        var upload = new Upload();
        var sender = new DiagnosticReportSender(upload, sp.GetRequiredService<ISettingsService>(), NullLogger<DiagnosticReportSender>.Instance);
        // Not awaited until the dialog closes, so the steps below drive it meanwhile.
        var shown = DiagnosticReportDialog.ShowAsync(owner, sp.GetRequiredService<IDiagnosticReportCollector>(), sender,
            sp.GetRequiredService<IDictationDiagnosticRunner>(), wakeWordEnabled: true);
        var dialog = await windows.WaitAsync<DiagnosticReportDialog>();
        var vm = (DiagnosticReportDialogViewModel)dialog.DataContext!;

        await OpenedWindows.UntilAsync(() => vm.IsVoiceTest, 60);
        Assert.Contains(vm.CheckProgress, p => p.Contains("System snapshot collected"));
        OpenedWindows.Click(dialog, b => b.Command == vm.SkipVoiceTestCommand && b.IsEffectivelyVisible);
        await OpenedWindows.UntilAsync(() => vm.IsWakeWordTest);
        OpenedWindows.Click(dialog, b => b.Command == vm.SkipWakeWordTestCommand && b.IsEffectivelyVisible);
        await OpenedWindows.UntilAsync(() => vm.IsConfirmation);
        Assert.NotEmpty(vm.WhatsIncluded);

        OpenedWindows.Click(dialog, b => b.Command == vm.SendCommand && b.IsEffectivelyVisible);
        await OpenedWindows.UntilAsync(() => vm.IsSuccess);
        Assert.Contains("DR-7", OpenedWindows.Texts(dialog));
        var (url, body) = Assert.Single(upload.Received);
        // Only the path's ending is fixed; the base address comes from settings.
        Assert.EndsWith("/" + DiagnosticReportSender.Endpoint, url.AbsolutePath);
        Assert.True(body.RootElement.TryGetProperty("system", out _));
        OpenedWindows.Click(dialog, b => b.Command == vm.CloseCommand && b.IsEffectivelyVisible);
        await shown;
        owner.Close();
    });
}

// Starts PortAudio (audio checks): only once the ALSA microphone stand-in is set up.
[Collection("AlsaMic")]
public class FileImportTests
{
    [Fact]
    public Task An_imported_file_is_transcribed_and_shows_in_history() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        var paths = sp.GetRequiredService<IStoragePathResolver>();
        var settings = sp.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        s.SelectedAsrModelId = "small";
        await settings.SaveAsync(s);
        var model = Path.Combine(paths.ModelsDirectory, "ggml-small.bin");
        // A tiny model stands in when none exists, so no download is needed.
        if (!File.Exists(model)) AsrFixtures.WriteTinyWhisperModel(model);
        var dir = Directory.CreateTempSubdirectory("brasavik-import").FullName;
        var wav = Path.Combine(dir, "standup.wav");
        var mp3 = Path.Combine(dir, "standup.mp3");
        AsrFixtures.Run("espeak-ng", $"-w \"{wav}\" \"The release moves to Thursday, please update the notes.\"");
        // Importing an mp3 exercises decoding of compressed audio, not only wav.
        AsrFixtures.Run("ffmpeg", $"-loglevel error -i \"{wav}\" \"{mp3}\"");
        using var windows = new OpenedWindows();

        sp.GetRequiredService<IMeetingUiLauncher>().ShowFileImport();
        var window = await windows.WaitAsync<FileImportWindow>();
        var vm = (FileImportViewModel)window.DataContext!;
        await OpenedWindows.UntilAsync(() => vm.SelectedModel is not null);
        // Setting the file directly avoids the file dialog.
        vm.SetSelectedFile(mp3);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "standup.mp3");
        OpenedWindows.Click(window, b => b.Command == vm.ImportCommand);
        // The import window closes on completion.
        await OpenedWindows.UntilAsync(() => !window.IsVisible, 120);
        Assert.Null(vm.ErrorMessage);

        var stored = await sp.GetRequiredService<IRecordingHistoryService>().GetDetailAsync(vm.CompletedSessionId!.Value);
        Assert.Equal((RecordingType.FileImport, RecordingStatus.Completed), (stored!.Session.Type, stored.Session.Status));
        Assert.NotEmpty(stored.Segments);
        // Completion opens the settings window on History, which lists the import.
        var history = sp.GetRequiredService<SettingsViewModel>();
        await OpenedWindows.UntilAsync(() => history.IsHistorySelected
            && history.History.MergedItems.OfType<BrasaVik.Core.ViewModels.Settings.RecordingHistoryItemViewModel>().Any(r => r.SessionId == vm.CompletedSessionId), 30);
    });
}

// Starts PortAudio (audio checks): only once the ALSA microphone stand-in is set up.
[Collection("AlsaMic")]
public class OnboardingTests
{
    [Fact]
    public Task Onboarding_runs_from_welcome_to_ready_and_saves_the_picked_model() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        var app = (App)Application.Current!;
        var settings = sp.GetRequiredService<ISettingsService>();
        var before = await settings.LoadAsync();
        // Clearing the pick and setting Medium makes "small"/Small at the end proof that the
        // wizard saved both.
        before.SelectedAsrModelId = null;
        before.WhisperModel = WhisperModelSize.Medium;
        await settings.SaveAsync(before);
        app.ShowSettingsWindow();
        await OpenedWindows.UntilAsync(() => app.IsSettingsWindowVisible);
        using var windows = new OpenedWindows();

        // Settings ➔ General "Run onboarding again" clears the flag and opens the wizard.
        await sp.GetRequiredService<BrasaVik.UI.ViewModels.Settings.GeneralSettingsViewModel>().RerunOnboardingCommand.ExecuteAsync(null);
        Assert.False(settings.LoadSync().HasCompletedOnboarding);
        var wizard = await windows.WaitAsync<BrasaVik.UI.Views.Onboarding.OnboardingWindow>();
        var vm = (BrasaVik.UI.ViewModels.Onboarding.OnboardingViewModel)wizard.DataContext!;
        void Next() => OpenedWindows.Click(wizard, b => b.Name == "NextButton");

        Next();
        Assert.Equal(1, vm.StepIndex);
        var industry = vm.IndustryOptions.First(i => i.Key != "other");
        // Choosing an industry advances to step 2 by itself.
        OpenedWindows.Click(wizard, b => b.IsEffectivelyVisible && Equals(b.Tag, industry.Key));
        Assert.Equal((industry.Key, 2), (vm.SelectedIndustry, vm.StepIndex));
        OpenedWindows.Click(wizard, b => b.Name == "BackButton");
        Assert.Equal(1, vm.StepIndex);
        // Three presses take the wizard from step 1 to step 4, the speech model step.
        Next(); Next(); Next();
        Assert.Equal(4, vm.StepIndex);
        var picker = wizard.GetVisualDescendants().OfType<ComboBox>().Single(c => c.IsEffectivelyVisible);
        // Only free-tier models are offered here (Pro models are picked in Settings).
        Assert.All(vm.SpeechModels, m => Assert.Equal("free", m.Tier));
        picker.SelectedItem = vm.SpeechModels.Single(m => m.Id == "small");
        Assert.Equal("small", vm.SelectedSpeechModelId);
        Next();
        Assert.Equal(5, vm.StepIndex);
        // Next on step 5 finishes the wizard and closes it.
        Next();
        await OpenedWindows.UntilAsync(() => !wizard.IsVisible && settings.LoadSync().HasCompletedOnboarding);
        var saved = settings.LoadSync();
        Assert.Equal(("small", WhisperModelSize.Small), (saved.SelectedAsrModelId, saved.WhisperModel));
        Assert.Equal(BrasaVik.UI.ViewModels.Settings.OnDeviceModelId.ForWhisper("small"), saved.ActiveSpeechRecognitionModelId);
    });
}

[Collection("AlsaMic")]
public class MeetingOverlayTests(BrasaVik.Tests.Audio.AlsaMicFixture mic)
{
    [Fact]
    public Task The_meeting_overlay_records_stops_and_the_meeting_lands_in_history() => UiSession.RunAsync(async () =>
    {
        var sp = UiSession.Services;
        var settings = sp.GetRequiredService<ISettingsService>();
        var s = await settings.LoadAsync();
        s.SelectedAsrModelId = "small";
        await settings.SaveAsync(s);
        var model = Path.Combine(sp.GetRequiredService<IStoragePathResolver>().ModelsDirectory, "ggml-small.bin");
        if (!File.Exists(model)) AsrFixtures.WriteTinyWhisperModel(model);
        using var windows = new OpenedWindows();

        sp.GetRequiredService<IMeetingUiLauncher>().ShowMeetingOverlay();
        var window = await windows.WaitAsync<MeetingOverlayWindow>();
        var vm = (MeetingOverlayViewModel)window.DataContext!;
        await OpenedWindows.UntilAsync(() => vm.IsReady && vm.SelectedModel is not null);
        OpenedWindows.Click(window, b => b.Command == vm.StartCommand);
        await OpenedWindows.UntilAsync(() => vm.IsRecording, 30);
        Assert.Null(vm.ErrorMessage);
        mic.Speak(BrasaVik.Tests.Audio.AlsaMicFixture.Speech("Let us review the budget before the next meeting."));
        // Records for about 4 s, so the stored duration falls inside the 3–60 s range checked
        // below.
        await Task.Delay(4000);
        OpenedWindows.Click(window, b => b.Command == vm.StopCommand && b.IsEffectivelyVisible);
        await OpenedWindows.UntilAsync(() => !window.IsVisible, 120);
        Assert.Null(vm.ErrorMessage);
        var meeting = (await sp.GetRequiredService<IRecordingHistoryService>().GetRecentAsync()).First();
        Assert.Equal((RecordingType.Meeting, RecordingStatus.Completed), (meeting.Type, meeting.Status));
        Assert.InRange(meeting.DurationSec, 3, 60);
    });
}
