using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Sync;
using BrasaVik.Core.ViewModels;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.DependencyInjection;
using static BrasaVik.Tests.UI.ModelsHistoryTests;

namespace BrasaVik.Tests.UI;

public class WorkspacesTests
{
    private static IWorkspaceService Service => UiSession.Services.GetRequiredService<IWorkspaceService>();

    private static void Invoke(Button b)
    {
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(b)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Leaves at most <paramref name="count"/> workspaces, dropping the newest, and reloads the page.</summary>
    private static async Task TrimToAsync(WorkspacesSettingsViewModel page, int count)
    {
        // Newest workspaces go first, so the oldest survive. Max(0, …) keeps Take from going
        // negative. With 7 workspaces and count 3, the 4 newest are deleted.
        foreach (var w in (await Service.GetAllWorkspacesAsync()).OrderByDescending(w => w.CreatedAtUtc).Take(Math.Max(0, (await Service.GetAllWorkspacesAsync()).Count - count)))
            await Service.DeleteWorkspaceAsync(w.Id);
        // The selection is cleared before reloading, so it cannot point at a deleted workspace.
        page.SelectedWorkspace = null;
        await page.LoadWorkspacesAsync();
    }

    [Fact]
    public Task The_wizard_creates_a_workspace_with_an_app_trigger() => UiSession.RunAsync(async () =>
    {
        await SetTierAsync("free", "free");
        var (vm, window) = await OpenTabAsync(1);
        var page = vm.Workspaces;
        // Three workspaces leave room below the five the free tier allows, as the next test shows.
        await TrimToAsync(page, 3);
        // Existing ids are recorded so the new workspace can be told apart.
        var before = (await Service.GetAllWorkspacesAsync()).Select(w => w.Id).ToHashSet();

        Click(window, page.CreateWorkspaceCommand);
        await Until(() => window.OwnedWindows.OfType<WorkspaceWizardDialog>().Any());
        var wizard = window.OwnedWindows.OfType<WorkspaceWizardDialog>().Single();
        var wvm = (WorkspaceWizardViewModel)wizard.DataContext!;
        // Each wizard step is laid out before its buttons are searched for, since a step's
        // controls appear only after layout.
        wizard.UpdateLayout();
        // Step 1: a purpose card; step 2: a domain card; step 3: an app typed in as trigger.
        Invoke(wizard.GetVisualDescendants().OfType<Button>().First(b => b.Command == wvm.SelectPurposeCommand && b.IsEffectivelyVisible));
        wizard.UpdateLayout();
        Invoke(wizard.GetVisualDescendants().OfType<Button>().First(b => b.Command == wvm.SelectDomainCommand && b.IsEffectivelyVisible));
        wizard.UpdateLayout();
        Assert.True(wvm.IsActivationStep);
        var add = wizard.GetVisualDescendants().OfType<Button>().First(b => b.Command == wvm.AddManualAppCommand);
        ((Panel)add.Parent!).Children.OfType<TextBox>().Single().Text = "gedit";
        Click(wizard, wvm.AddManualAppCommand);
        Assert.Equal(["gedit"], wvm.AllSelectedTags);
        Click(wizard, wvm.CreateCommand);
        await Until(() => !wizard.IsVisible && page.SelectedWorkspace is not null && !before.Contains(page.SelectedWorkspace.Id));

        var created = (await Service.GetAllWorkspacesAsync()).Single(w => !before.Contains(w.Id));
        Assert.Equal(["gedit"], created.Tags);
        // A window title and process name for gedit must match the app trigger added above.
        Assert.Equal(created.Id, (await Service.FindMatchingWorkspaceAsync("Untitled 1 - gedit", "gedit"))?.Id);
        Assert.NotEmpty(await Service.GetEntriesAsync(created.Id));
        Assert.Contains(page.Workspaces, w => w.Id == created.Id);
    });

    [Fact]
    public Task The_sixth_workspace_on_the_free_tier_is_refused() => UiSession.RunAsync(async () =>
    {
        await SetTierAsync("free", "free");
        var (vm, window) = await OpenTabAsync(1);
        var page = vm.Workspaces;
        await TrimToAsync(page, 5);
        // This fills up to exactly five so that the next create is the sixth.
        for (var i = (await Service.GetAllWorkspacesAsync()).Count; i < 5; i++)
            await Service.CreateWorkspaceAsync(new Workspace { Name = $"Filler {i}" });
        await page.LoadWorkspacesAsync();
        Assert.Equal(5, page.Workspaces.Count);

        Click(window, page.CreateWorkspaceCommand);
        // Success here means no dialog, so there is nothing to poll for, only a fixed wait.
        await Task.Delay(200);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(window.OwnedWindows.OfType<WorkspaceWizardDialog>());
        Assert.Equal(5, (await Service.GetAllWorkspacesAsync()).Count);
        Assert.Equal(5, page.Workspaces.Count);

        // On the Pro trial the same click opens the wizard; cancelling it creates nothing.
        await SetTierAsync("pro", "trial");
        Click(window, page.CreateWorkspaceCommand);
        await Until(() => window.OwnedWindows.OfType<WorkspaceWizardDialog>().Any());
        var wizard = window.OwnedWindows.OfType<WorkspaceWizardDialog>().Single();
        Click(wizard, ((WorkspaceWizardViewModel)wizard.DataContext!).CancelCommand);
        await Until(() => !wizard.IsVisible);
        Assert.Equal(5, (await Service.GetAllWorkspacesAsync()).Count);
        // The tier is restored to free for the tests that follow.
        await SetTierAsync("free", "free");
    });

    [Fact]
    public Task Editing_an_entry_and_picking_an_app_tag_in_the_detail_panel_persist() => UiSession.RunAsync(async () =>
    {
        var (vm, window) = await OpenTabAsync(1);
        var page = vm.Workspaces;
        // Four workspaces plus the one created below stay at five.
        await TrimToAsync(page, 4);
        // A four-character Guid suffix keeps the name unique across runs.
        var workspace = new Workspace { Name = "Entry edit " + Guid.NewGuid().ToString("N")[..4] };
        await Service.CreateWorkspaceAsync(workspace);
        var entry = new WorkspaceEntry { WorkspaceId = workspace.Id, EntryType = WorkspaceEntryType.Text, Category = WorkspaceEntryCategory.CustomInstruction, Title = "Sign-off", Content = "End with regards." };
        await Service.AddEntryAsync(workspace.Id, entry);
        await page.LoadWorkspacesAsync();
        window.UpdateLayout();

        // A tap on the workspace's card opens its detail panel.
        var card = window.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("ws-card") && (b.Tag as WorkspaceItemViewModel)?.Id == workspace.Id);
        // The card is a Border rather than a button, so it is tapped with pointer events 8 pixels
        // below its top centre.
        var at = card.TranslatePoint(new Point(card.Bounds.Width / 2, 8), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        await Until(() => page.SelectedWorkspace?.Id == workspace.Id && page.SelectedWorkspace.Entries.Count == 1);
        var panel = window.GetVisualDescendants().OfType<WorkspaceDetailPanel>().Single();
        page.IsAiExpanded = true;
        panel.UpdateLayout();

        var item = page.SelectedWorkspace!.Entries.Single();
        var edit = panel.GetVisualDescendants().OfType<Button>().First(b => b.Command == page.ToggleEditEntryCommand && b.CommandParameter == item);
        Invoke(edit);
        panel.UpdateLayout();
        Assert.True(item.IsEditing);
        // The editor box is identified by the entry's current content.
        var content = panel.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible && t.DataContext == item && t.Text == "End with regards.");
        content.Text = "End with kind regards, Ana.";
        Invoke(panel.GetVisualDescendants().OfType<Button>().First(b => b.Command == page.SaveEntryCommand && b.CommandParameter == item && b.IsEffectivelyVisible));
        await Until(() => !item.IsEditing);

        Assert.Equal("End with kind regards, Ana.", (await Service.GetEntriesAsync(workspace.Id)).Single().Content);
        // After the caches are invalidated, the re-read shows what was stored, not a cached copy.
        Service.InvalidateCaches();
        Assert.Equal("End with kind regards, Ana.", (await Service.GetEntriesAsync(workspace.Id)).Single().Content);
        Assert.False(page.SelectedWorkspace.IsDirty);

        // The tag picker adds an app trigger to the workspace; saving the workspace stores it.
        Invoke(panel.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == UiSession.Services.GetRequiredService<ILocalizationService>().GetString("settings.workspaces.tags.picker.title")));
        await Until(() => window.OwnedWindows.OfType<TagPickerDialog>().Any());
        var picker = window.OwnedWindows.OfType<TagPickerDialog>().Single();
        // The tag picker's DataContext is a WorkspaceWizardViewModel, so the same add-app command
        // is used.
        var tvm = (WorkspaceWizardViewModel)picker.DataContext!;
        picker.UpdateLayout();
        var addApp = picker.GetVisualDescendants().OfType<Button>().First(b => b.Command == tvm.AddManualAppCommand);
        ((Panel)addApp.Parent!).Children.OfType<TextBox>().Single().Text = "kate";
        Invoke(addApp);
        Invoke(picker.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("btn-primary") && b.IsEffectivelyVisible));
        await Until(() => !picker.IsVisible);
        Assert.Equal("kate", page.SelectedWorkspace.TagsText);
        // The tag is stored only once the workspace is saved.
        await page.SaveSelectedWorkspaceCommand.ExecuteAsync(null);
        Assert.Equal(["kate"], (await Service.GetWorkspaceAsync(workspace.Id)).Tags);
    });

    [Fact]
    public Task Terms_added_on_the_vocabulary_page_are_stored_and_reordering_keeps_the_order() => UiSession.RunAsync(async () =>
    {
        var store = UiSession.Services.GetRequiredService<ISyncedSettingsStore>();
        var data = await store.LoadAsync();
        // The vocabulary starts empty so the order checks below see only this test's terms.
        data.CustomVocabulary = [];
        await store.SaveAsync(data);
        var (vm, window) = await OpenTabAsync(6);
        var view = window.GetVisualDescendants().OfType<GlobalVocabularySettingsView>().Single();
        var page = (GlobalVocabularyViewModel)view.DataContext!;
        await page.LoadAsync();
        view.UpdateLayout();

        // "Add entries" opens the dialog; its submission (Core's VocabularyAddSubmission) adds the accepted terms.
        var add = view.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == UiSession.Services.GetRequiredService<ILocalizationService>().GetString("settings.vocabulary.addEntries"));
        Invoke(add);
        await Until(() => window.OwnedWindows.OfType<AddVocabularyDialog>().Any());
        var dialog = window.OwnedWindows.OfType<AddVocabularyDialog>().Single();
        // Of these four lines, the 60-character run is rejected, leaving 3 rows.
        // "Postgres=PostgreSQL" gives a term with a replacement.
        dialog.FindControl<TextBox>("TermsInput")!.Text = "Kubernetes\nPostgres=PostgreSQL\n" + new string('x', 60) + "\nGrafana";
        Invoke(dialog.FindControl<Button>("AddButton")!);
        // The page shows the rows first, then saves them: the store is read until the save has landed.
        async Task<string[]> Stored(string[] want)
        {
            string[] terms = [];
            // This polls for up to 400 × 25 ms, about 10 s. It returns the last read, so a failed
            // assert shows what was actually stored.
            for (var i = 0; i < 400 && !terms.SequenceEqual(want); i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(25);
                terms = [.. (await store.LoadAsync()).CustomVocabulary.Select(e => e.Term)];
            }
            return terms;
        }
        await Until(() => page.Entries.Count == 3);
        Assert.Equal(["Kubernetes", "Postgres", "Grafana"], await Stored(["Kubernetes", "Postgres", "Grafana"]));
        Assert.Equal("PostgreSQL", (await store.LoadAsync()).CustomVocabulary[1].Replacement);
        Assert.True(page.HasRejectedTerms);

        // The last row's "to top" arrow moves it first; the store keeps the new order.
        view.UpdateLayout();
        var grafana = page.Entries.Single(e => e.Term == "Grafana");
        Invoke(view.GetVisualDescendants().OfType<Button>().First(b => b.Command == page.MoveToTopCommand && b.CommandParameter == grafana));
        await Until(() => page.Entries[0] == grafana);
        var kubernetes = page.Entries.Single(e => e.Term == "Kubernetes");
        // After the move to top the order is Grafana, Kubernetes, Postgres, so moving Kubernetes
        // down gives Grafana, Postgres, Kubernetes.
        Invoke(view.GetVisualDescendants().OfType<Button>().First(b => b.Command == page.MoveDownCommand && b.CommandParameter == kubernetes));
        await Until(() => page.Entries[2] == kubernetes);
        Assert.Equal(["Grafana", "Postgres", "Kubernetes"], await Stored(["Grafana", "Postgres", "Kubernetes"]));
        // Reloading from the store checks that the new order was persisted.
        await page.LoadAsync();
        Assert.Equal(["Grafana", "Postgres", "Kubernetes"], page.Entries.Select(e => e.Term));
    });
}
