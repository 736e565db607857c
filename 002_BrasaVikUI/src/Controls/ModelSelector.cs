using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using BrasaVik.Abstractions.Settings;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Controls;

/// <summary>
/// Model picker: cloud and BYOK models need Pro (or the Pro trial) and carry a PRO badge otherwise;
/// retired models cannot be picked; a local model that is not downloaded yet is picked only after a
/// <see cref="DownloadRequested"/> handler completes <see cref="ModelDownloadEventArgs.Completion"/> with true.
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

    private static bool NeedsPro(ModelPickerItem m) => m.Category is ModelCategory.Platform or ModelCategory.Cloud or ModelCategory.Byok && !m.IsLocal;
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
            var ok = await args.Completion.Task;
            _progress.IsVisible = false;
            if (!ok) return;
        }
        SelectedItem = m;
    }
}
