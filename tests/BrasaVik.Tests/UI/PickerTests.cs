using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrasaVik.Abstractions.Settings;
using BrasaVik.UI.Controls;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.Tests.UI;

public class PickerTests
{
    // Opens the picker's flyout through its trigger button and picks an entry from the flyout's list.
    private static void Pick(FlyoutPicker picker, object item)
    {
        // The picker builds its template and trigger only inside a shown window.
        var window = new Window { Content = picker };
        window.Show();
        var trigger = picker.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("flyout-trigger"));
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(trigger)).Invoke();
        Dispatcher.UIThread.RunJobs();
        ((ListBox)((Flyout)trigger.Flyout!).Content!).SelectedItem = item;
        Dispatcher.UIThread.RunJobs();
        // Closing the window keeps each Pick from leaving one open.
        window.Close();
    }

    [Fact]
    public void FlyoutPicker_sets_the_picked_item_and_raises_the_change() => UiSession.Run(() =>
    {
        var picker = new FlyoutPicker { ItemsSource = new[] { "de", "fr" }, Watermark = "pick" };
        var changes = new List<object?>();
        picker.PropertyChanged += (_, e) => { if (e.Property == FlyoutPicker.SelectedItemProperty) changes.Add(e.NewValue); };
        Pick(picker, "fr");
        Assert.Equal("fr", picker.SelectedItem);
        // Exactly one change is raised for the pick.
        Assert.Equal(["fr"], changes);
    });

    [Fact]
    public void ModelSelector_downloads_a_local_model_before_selecting_it() => UiSession.Run(() =>
    {
        var local = new ModelPickerItem(Guid.NewGuid(), "Whisper Small", "Local", true, ModelCategory.OnDevice, IsDownloaded: false, Tier: "free");
        var selector = new ModelSelector { ItemsSource = new[] { local } };
        ModelDownloadEventArgs? request = null;
        selector.DownloadRequested += (_, e) => request = e;
        Pick(selector, local);
        Assert.Same(local, request?.Model);
        // A model that is not downloaded is not selected while its download is pending.
        Assert.Null(selector.SelectedItem);
        // Completing the download with true is what selects the model.
        request!.Completion.SetResult(true);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(local, selector.SelectedItem);
    });

    // The pipeline's tier gate: a free account uses platform models of the catalog's free tier; other tiers and custom
    // providers need Pro or the trial.
    [Theory]
    [InlineData(ModelCategory.Cloud, "free", false, false, true)]
    [InlineData(ModelCategory.Platform, "pro", false, false, false)]
    [InlineData(ModelCategory.Platform, "pro", false, true, true)]
    [InlineData(ModelCategory.Byok, null, false, false, false)]
    public void ModelSelector_locks_what_the_tier_gate_refuses(ModelCategory category, string? tier, bool pro, bool trial, bool picked) => UiSession.Run(() =>
    {
        // By row: a free-tier Cloud model is picked without Pro; a pro-tier Platform model only
        // with the trial; a custom provider's model is refused with neither.
        var model = new ModelPickerItem(Guid.NewGuid(), "Model", "Vendor", false, category, Tier: tier);
        var selector = new ModelSelector { ItemsSource = new[] { model }, IsProTier = pro, IsTrialPro = trial };
        Pick(selector, model);
        // A refused pick leaves SelectedItem null.
        Assert.Equal(picked ? model : null, selector.SelectedItem);
    });
}
