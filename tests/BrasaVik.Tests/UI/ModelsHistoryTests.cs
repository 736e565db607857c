using System.Reflection;
using Avalonia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.UI;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.Tests.UI;

public class ModelsHistoryTests
{
    /// <summary>Opens the settings window on a tab and returns its view model once the page is shown.</summary>
    internal static async Task<(SettingsViewModel Vm, Avalonia.Controls.Window Window)> OpenTabAsync(int tab)
    {
        var app = (App)Application.Current!;
        app.ShowSettingsWindow();
        for (var i = 0; i < 200 && !app.IsSettingsWindowVisible; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        var vm = UiSession.Services.GetRequiredService<SettingsViewModel>();
        vm.SelectTabCommand.Execute(tab);
        Dispatcher.UIThread.RunJobs();
        var window = typeof(App).GetField("_settingsWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app) as Avalonia.Controls.Window;
        return (vm, window!);
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
    }

    [Fact]
    public Task Picking_global_default_models_saves_the_ids_and_reloads_the_lifecycle_manager() => UiSession.RunAsync(async () =>
    {
        var (vm, window) = await OpenTabAsync(2);
        var view = window.GetVisualDescendants().OfType<GlobalDefaultModelsView>().Single();
        var page = (GlobalDefaultModelsViewModel)view.DataContext!;
        await Until(() => page.AsrModels.Count > 0 && page.TextModels.Count > 0);
        var asr = page.AsrModels.First(m => m.Category == ModelCategory.OnDevice && m != page.SelectedAsrModel);
        var text = page.TextModels.First(m => m.Category == ModelCategory.OnDevice && m != page.SelectedTextModel);
        // The manager holds the settings it last read; only a reload makes it see the new picks.
        var manager = UiSession.Services.GetRequiredService<IModelLifecycleManager>();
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
}
