using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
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
        using var windows = new OpenedWindows();
        const string text = "# Summary\n\nShip **on Friday**:\n\n- tests\n- docs";
        ((App)Application.Current!).ShowCommandResult(text);
        var window = await windows.WaitAsync<CommandResultWindow>();
        var vm = (CommandResultViewModel)window.DataContext!;
        await OpenedWindows.UntilAsync(() => window.GetVisualDescendants().Any(v => v.GetType().Name == "CTextBlock"));
        var rendered = window.GetVisualDescendants().Where(v => v.GetType().Namespace?.StartsWith("ColorTextBlock") == true)
            .Select(v => v.GetType().GetProperty("Text")?.GetValue(v) as string).ToList();
        Assert.Contains("Summary", rendered);
        Assert.DoesNotContain(rendered, t => t?.Contains("**") == true || t?.StartsWith('#') == true);

        OpenedWindows.Click(window, b => b.Command == vm.CopyCommand);
        await OpenedWindows.UntilAsync(() => vm.IsCopied);
        Assert.Equal(text, await UiSession.Services.GetRequiredService<IClipboardService>().GetTextAsync());
        window.Close();
    });
}

public class DiagnosticReportDialogTests
{
    /// <summary>The platform's diagnostics endpoint as an in-process handler: keeps the upload and answers a reference.</summary>
    private sealed class Upload : HttpMessageHandler, IHttpClientFactory
    {
        public readonly List<(Uri Url, JsonDocument Body)> Received = [];
        public HttpClient CreateClient(string name) => new(this, false);
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await using var gzip = new GZipStream(await request.Content!.ReadAsStreamAsync(ct), CompressionMode.Decompress);
            Received.Add((request.RequestUri!, await JsonDocument.ParseAsync(gzip, cancellationToken: ct)));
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
        Assert.EndsWith("/" + DiagnosticReportSender.Endpoint, url.AbsolutePath);
        Assert.True(body.RootElement.TryGetProperty("system", out _));
        OpenedWindows.Click(dialog, b => b.Command == vm.CloseCommand && b.IsEffectivelyVisible);
        await shown;
        owner.Close();
    });
}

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
        if (!File.Exists(model)) AsrFixtures.WriteTinyWhisperModel(model);
        var dir = Directory.CreateTempSubdirectory("brasavik-import").FullName;
        var wav = Path.Combine(dir, "standup.wav");
        var mp3 = Path.Combine(dir, "standup.mp3");
        AsrFixtures.Run("espeak-ng", $"-w \"{wav}\" \"The release moves to Thursday, please update the notes.\"");
        AsrFixtures.Run("ffmpeg", $"-loglevel error -i \"{wav}\" \"{mp3}\"");
        using var windows = new OpenedWindows();

        sp.GetRequiredService<IMeetingUiLauncher>().ShowFileImport();
        var window = await windows.WaitAsync<FileImportWindow>();
        var vm = (FileImportViewModel)window.DataContext!;
        await OpenedWindows.UntilAsync(() => vm.SelectedModel is not null);
        vm.SetSelectedFile(mp3);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "standup.mp3");
        OpenedWindows.Click(window, b => b.Command == vm.ImportCommand);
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
