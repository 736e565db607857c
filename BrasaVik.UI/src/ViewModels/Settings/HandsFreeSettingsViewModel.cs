using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.UI.Views.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Hands-free page: wake word phrases and switches, the wake word schedule, app favourites and an overview of
/// the voice commands (edited in the command mappings dialog). Voice commands need Pro (or Perpetual).
/// </summary>
public partial class HandsFreeSettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly ICommandMappingService _mappings;
    private readonly ILogger<HandsFreeSettingsViewModel> _logger;
    private readonly IWakeWordService? _wakeWord;
    private WakeWordSettings _snapshot = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private bool _wakeWordEnabled;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private string _wakeKeyword = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private string _finishKeyword = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private string _cancelKeyword = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private double _sensitivity;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private bool _idleAutoDisableEnabled;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private decimal _idleTimeoutMinutes;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private bool _sleepAutoDisableEnabled;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private bool _voiceCommandsEnabled;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDirty))] private WakeWordSchedule _schedule = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsCommandsLocked))] private bool _isProTier;

    public HandsFreeSettingsViewModel(ISettingsService settings, ICommandMappingService mappings, ILogger<HandsFreeSettingsViewModel> logger,
        IWakeWordService? wakeWord = null)
    {
        _settings = settings;
        _mappings = mappings;
        _logger = logger;
        _wakeWord = wakeWord;
    }

    public bool IsCommandsLocked => !IsProTier;
    public ObservableCollection<OverviewMappingRow> OverviewMappings { get; } = [];
    public bool HasOverviewMappings => OverviewMappings.Count > 0;

    public bool IsDirty => WakeWordEnabled != _snapshot.Enabled || WakeKeyword != _snapshot.WakeKeyword
        || FinishKeyword != _snapshot.FinishKeyword || CancelKeyword != _snapshot.CancelKeyword
        || Math.Abs(Sensitivity - _snapshot.Sensitivity) > 0.001 || IdleAutoDisableEnabled != _snapshot.IdleAutoDisableEnabled
        || IdleTimeoutMinutes != _snapshot.IdleTimeoutMinutes || SleepAutoDisableEnabled != _snapshot.SleepAutoDisableEnabled
        || VoiceCommandsEnabled != (_snapshot.VoiceCommandsEnabled && IsProTier) || !ReferenceEquals(Schedule, _snapshot.Schedule);

    public async Task LoadAsync()
    {
        try
        {
            var settings = await _settings.LoadAsync();
            IsProTier = settings.PlatformAccount?.Tier is "pro" or "perpetual";
            _snapshot = settings.WakeWord;
            RevertToSnapshot();
            await LoadOverviewAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading hands-free settings failed");
        }
    }

    private void RevertToSnapshot()
    {
        WakeWordEnabled = _snapshot.Enabled;
        WakeKeyword = _snapshot.WakeKeyword;
        FinishKeyword = _snapshot.FinishKeyword;
        CancelKeyword = _snapshot.CancelKeyword;
        Sensitivity = _snapshot.Sensitivity;
        IdleAutoDisableEnabled = _snapshot.IdleAutoDisableEnabled;
        IdleTimeoutMinutes = _snapshot.IdleTimeoutMinutes;
        SleepAutoDisableEnabled = _snapshot.SleepAutoDisableEnabled;
        // Voice commands stay off without Pro, whatever the file says.
        VoiceCommandsEnabled = _snapshot.VoiceCommandsEnabled && IsProTier;
        Schedule = _snapshot.Schedule;
    }

    /// <summary>Leaving the page drops unsaved edits without asking.</summary>
    public Task RevertIfDirtyAsync()
    {
        if (IsDirty) RevertToSnapshot();
        return Task.CompletedTask;
    }

    private async Task LoadOverviewAsync()
    {
        var wake = WakeKeyword.Trim();
        OverviewMappings.Clear();
        foreach (var m in (await _mappings.GetMappingsAsync()).Where(m => m.IsEnabled))
            OverviewMappings.Add(new OverviewMappingRow(new CommandMappingItemViewModel(m), $"{wake}, {m.SpokenPhrase}"));
        OnPropertyChanged(nameof(HasOverviewMappings));
    }

    partial void OnVoiceCommandsEnabledChanged(bool value)
    {
        if (value && !IsProTier) VoiceCommandsEnabled = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var settings = await _settings.LoadAsync();
        var w = settings.WakeWord;
        w.Enabled = WakeWordEnabled;
        w.WakeKeyword = WakeKeyword.Trim();
        w.FinishKeyword = FinishKeyword.Trim();
        w.CancelKeyword = CancelKeyword.Trim();
        w.Sensitivity = (float)Sensitivity;
        w.IdleAutoDisableEnabled = IdleAutoDisableEnabled;
        w.IdleTimeoutMinutes = (int)IdleTimeoutMinutes;
        w.SleepAutoDisableEnabled = SleepAutoDisableEnabled;
        w.VoiceCommandsEnabled = VoiceCommandsEnabled && IsProTier;
        w.Schedule = Schedule;
        await _settings.SaveAsync(settings, savedBy: "HandsFree", changeKind: SettingsChangeKind.WakeWord);
        _snapshot = w;
        RevertToSnapshot();
        OnPropertyChanged(nameof(IsDirty));
        // The wake word listens from the moment hands-free is saved on, and stops when it is saved off.
        if (_wakeWord is null) return;
        if (w.Enabled && _wakeWord.State == WakeWordState.Stopped) await _wakeWord.StartAsync(settings.SelectedAudioDeviceId);
        else if (!w.Enabled && _wakeWord.State == WakeWordState.Listening) await _wakeWord.StopAsync();
        else if (w.Enabled) await _wakeWord.RefreshAsync();
    }

    [RelayCommand]
    private Task CancelAsync() => RevertIfDirtyAsync();

    /// <summary>The window showing the page (set by the view when it loads); dialogs open over it.</summary>
    public Window? HostWindow { get; set; }

    private Window? OwnerWindow() => HostWindow is { IsVisible: true } ? HostWindow :
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { Windows: var windows }
            ? windows.FirstOrDefault(w => w.IsActive) ?? windows.FirstOrDefault(w => w.IsVisible)
            : null;

    [RelayCommand]
    private async Task EditScheduleAsync()
    {
        if (OwnerWindow() is not { } owner) return;
        var vm = new WakeWordScheduleViewModel();
        vm.LoadFrom(Schedule);
        // Saving the dialog puts its hours in force (it has no switch of its own).
        if (await WakeWordScheduleDialog.ShowAsync(owner, vm))
            Schedule = vm.ToSchedule(vm.Saved);
    }

    private CustomVocabularyViewModel? _customVocabulary;

    /// <summary>The custom wake-word vocabulary section on the page ("Manage" opens its dialog).</summary>
    public CustomVocabularyViewModel? CustomVocabulary => _customVocabulary ??=
        App.Services is { } sp && sp.GetService<ICustomVocabularyService>() is { } vocabulary
            ? new CustomVocabularyViewModel(vocabulary, sp.GetRequiredService<IGrammarBudgetService>(), sp.GetRequiredService<ILogger<CustomVocabularyViewModel>>())
            : null;

    [RelayCommand]
    private async Task ManageFavoritesAsync()
    {
        var sp = App.Services;
        if (OwnerWindow() is not { } owner || sp?.GetService<IAppFavoritesService>() is not { } favorites) return;
        var vm = new VoiceFavoritesViewModel(favorites, sp.GetRequiredService<ILogger<VoiceFavoritesViewModel>>(),
            sp.GetService<IInstalledAppService>(), sp.GetService<IGrammarBudgetService>(), _mappings) { OwnerWindow = owner };
        await vm.LoadAsync();
        await FavoritesManagementDialog.ShowAsync(owner, vm);
    }

    /// <summary>Opens the command mappings dialog (editing there stays locked without Pro); the overview reloads when it closes.</summary>
    [RelayCommand]
    private async Task ManageCommandMappingsAsync()
    {
        var sp = App.Services;
        if (OwnerWindow() is not { } owner || sp is null) return;
        var vm = new CommandMappingsViewModel(_mappings, sp.GetRequiredService<ILogger<CommandMappingsViewModel>>(),
            sp.GetService<IInstalledAppService>(), sp.GetService<IAppFavoritesService>());
        await vm.LoadAsync();
        CommandMappingsDialog.ShowStandalone(owner, vm, () => _ = LoadOverviewAsync());
    }
}
