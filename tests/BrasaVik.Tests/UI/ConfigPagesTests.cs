using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.UI.Controls;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.Tests.UI;

public class ConfigPagesTests
{
    private static async Task<SettingsWindow> OpenConfigAsync(int subTab)
    {
        var window = await SettingsUi.OpenAsync();
        SettingsUi.Click(SettingsUi.NavEntry(window, "Configuration"));
        SettingsUi.Vm.ConfigurationSubTabIndex = subTab;
        await SettingsUi.PumpUntil(() => false, 300);
        return window;
    }

    // Answers the confirmation dialog the window opens over itself.
    private static async Task ConfirmAsync(SettingsWindow window)
    {
        await SettingsUi.PumpUntil(() => window.OwnedWindows.OfType<ConfirmationDialog>().Any());
        SettingsUi.Click(window.OwnedWindows.OfType<ConfirmationDialog>().Single().FindControl<Button>("ConfirmButton")!);
        await SettingsUi.PumpUntil(() => !window.OwnedWindows.Any());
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
}
