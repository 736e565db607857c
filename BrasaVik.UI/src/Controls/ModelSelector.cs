using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Microsoft.Extensions.DependencyInjection;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.UI.Services;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Controls;

/// <summary>
/// Model picker: what the pipeline's tier gate refuses needs Pro (or the Pro trial) and carries a PRO badge
/// otherwise (<see cref="NeedsPro"/>); retired models cannot be picked; a local model that is not downloaded yet is
/// picked only after a <see cref="DownloadRequested"/> handler completes <see cref="ModelDownloadEventArgs.Completion"/>
/// with true, and a failed download shows as the On-device tab shows it.
/// </summary>
public class ModelSelector : FlyoutPicker
{
    public static readonly StyledProperty<bool> IsProTierProperty = AvaloniaProperty.Register<ModelSelector, bool>(nameof(IsProTier));
    public static readonly StyledProperty<bool> IsTrialProProperty = AvaloniaProperty.Register<ModelSelector, bool>(nameof(IsTrialPro));

    private readonly ProgressBar _progress = new() { Height = 3, MinHeight = 3, Maximum = 1, IsVisible = false };

    public ModelSelector()
    {
        ItemTemplate = new FuncDataTemplate<ModelPickerItem>((m, _) => m is null ? null : new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Opacity = IsLocked(m) || !m.IsAvailable ? 0.5 : 1,
            Children =
            {
                new TextBlock { Text = m.Label, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = NeedsPro(m) && !IsProTier ? "PRO" : m.IsLocal && !m.IsDownloaded ? m.SizeDisplay ?? "↓" : null,
                                FontSize = 10, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        var trigger = (Control)Content!;
        Content = null;
        Content = new StackPanel { Children = { trigger, _progress } };
    }

    public bool IsProTier { get => GetValue(IsProTierProperty); set => SetValue(IsProTierProperty, value); }
    public bool IsTrialPro { get => GetValue(IsTrialProProperty); set => SetValue(IsTrialProProperty, value); }

    public event EventHandler<ModelDownloadEventArgs>? DownloadRequested;

    /// <summary>
    /// The rule of PipelineOrchestrator.CheckModelTierGateAsync: custom-provider models and models whose catalog tier is
    /// not "free" need Pro or the trial; an on-device model not downloaded yet follows the On-device tab's download lock.
    /// "No text model" has no tier and is always usable.
    /// </summary>
    internal static bool NeedsPro(ModelPickerItem m) => m.Category == ModelCategory.Byok
        || (m.Tier is { } tier ? tier != "free" : m.IsLocal && !m.IsDownloaded);
    private bool IsLocked(ModelPickerItem m) => NeedsPro(m) && !IsProTier && !IsTrialPro;

    protected override async void OnItemChosen(object item)
    {
        if (item is not ModelPickerItem m || !m.IsAvailable || IsLocked(m)) return;
        if (m.IsLocal && !m.IsDownloaded)
        {
            if (DownloadRequested is not { } handler) return;
            var args = new ModelDownloadEventArgs(m, new Progress<float>(p => _progress.Value = p));
            _progress.IsVisible = true;
            handler(this, args);
            bool ok;
            try { ok = await args.Completion.Task; }
            catch (Exception ex)
            {
                ok = false;
                App.Services?.GetService<IToastService>()?.ShowError(App.Services.GetRequiredService<ILocalizationService>().GetString("status.downloadFailed", ex.Message));
            }
            _progress.IsVisible = false;
            if (!ok) return;
        }
        SelectedItem = m;
    }
}
