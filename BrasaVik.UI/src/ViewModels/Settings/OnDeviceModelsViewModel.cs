using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Localization;
using BrasaVik.UI.Services;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Sidebar-hosted "On-Device Models" page: Whisper ASR models on top, the local LLM catalog
/// below, with a page-level Save/Cancel pair and a storage breakdown. Composes two engine
/// sub-VMs rather than re-implementing them — the engines keep their own dirty/snapshot state;
/// this page just aggregates.
///
/// <b>Cross-engine interactions live here, not in either engine VM</b>:
///   - Deleting the model the default points at auto-switches to another downloaded model of
///     the same engine (or warns when none remains) — spans Whisper + LLM.
///   - "used in" tooltips scan the engines' pickers AND <see cref="WorkspacesSettingsViewModel"/>'s
///     rows, which hold <c>PreferredTextModelId</c> directly (not on a sub-VM).
/// </summary>
public partial class OnDeviceModelsViewModel : ViewModelBase, ISettingsPage
{
    private readonly WhisperModelSettingsViewModel _whisper;
    private readonly LlmProviderSettingsViewModel _llm;
    private readonly WorkspacesSettingsViewModel _workspaces;
    private readonly ILocalizationService _loc;
    private readonly ILogger<OnDeviceModelsViewModel> _logger;

    public OnDeviceModelsViewModel(
        WhisperModelSettingsViewModel whisper,
        LlmProviderSettingsViewModel llm,
        WorkspacesSettingsViewModel workspaces,
        ILocalizationService localizationService,
        ILogger<OnDeviceModelsViewModel> logger)
    {
        _whisper = whisper;
        _llm = llm;
        _workspaces = workspaces;
        _loc = localizationService;
        _logger = logger;

        // Engine property changes are re-raised under this page's names, because the view binds to
        // this page and not to the engine VMs.
        _whisper.PropertyChanged += OnEnginePropertyChanged;
        _llm.PropertyChanged += OnEnginePropertyChanged;

        // Download/delete state changes on the model items trigger a picker rebuild — see
        // OnModelItemPropertyChanged.
        WireItemWatchers(_whisper.Models);
        WireItemWatchers(_llm.LocalModels);
        _whisper.Models.CollectionChanged += OnModelCollectionChanged;
        _llm.LocalModels.CollectionChanged += OnModelCollectionChanged;
    }

    private void WireItemWatchers<T>(IEnumerable<T> items) where T : INotifyPropertyChanged
    {
        foreach (var item in items)
        {
            item.PropertyChanged += OnModelItemPropertyChanged;
        }
    }

    private void UnwireItemWatchers<T>(IEnumerable<T> items) where T : INotifyPropertyChanged
    {
        foreach (var item in items)
        {
            item.PropertyChanged -= OnModelItemPropertyChanged;
        }
    }

    private void OnModelCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // On Reset the old items are unknown and can't be unwired, so the current contents
        // of the collection are wired instead.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // The sender type picks which engine's collection to rewire, since the handler is
            // shared by both collections.
            if (sender is ObservableCollection<WhisperModelItemViewModel> wm)
            {
                WireItemWatchers(wm);
            }
            else if (sender is ObservableCollection<LlmModelItemViewModel> lm)
            {
                WireItemWatchers(lm);
            }
            return;
        }

        if (e.NewItems != null)
        {
            foreach (var item in e.NewItems.OfType<INotifyPropertyChanged>())
            {
                item.PropertyChanged += OnModelItemPropertyChanged;
            }
        }

        if (e.OldItems != null)
        {
            foreach (var item in e.OldItems.OfType<INotifyPropertyChanged>())
            {
                item.PropertyChanged -= OnModelItemPropertyChanged;
            }
        }
    }

    /// <summary>
    /// Recomputes storage and rebuilds both engines' pickers after a download or delete changes
    /// <c>IsDownloaded</c>, so the active picker can't go stale. Both engines are rebuilt
    /// unconditionally.
    /// </summary>
    private async void OnModelItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsDownloaded changes matter here. Every other item property change is ignored so
        // pickers aren't rebuilt on each progress tick.
        if (e.PropertyName != nameof(WhisperModelItemViewModel.IsDownloaded)
            && e.PropertyName != nameof(LlmModelItemViewModel.IsDownloaded))
        {
            return;
        }

        // Storage is recomputed before the awaits, so the total updates even if a rebuild throws.
        RecalculateStorage();

        // This is an async void event handler, so an exception escaping here would be
        // unobservable. It is caught and logged instead.
        try
        {
            await _whisper.RebuildAvailableAsrModelsAsync();
            await _llm.RebuildAvailableTextModelsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to rebuild model pickers after download state change");
        }
    }

    // The engines' collections are exposed directly so the view binds the same instances.
    public ObservableCollection<WhisperModelItemViewModel> WhisperModels => _whisper.Models;
    public ObservableCollection<LlmModelItemViewModel> LlmModels => _llm.LocalModels;
    public int LocalContextSize
    {
        get => _llm.LocalContextSize;
        set => _llm.LocalContextSize = value;
    }

    public bool UseGpuForDictation
    {
        get => _whisper.UseGpuForDictation;
        set => _whisper.UseGpuForDictation = value;
    }

    public bool IsGpuDictationSupported => _whisper.IsGpuDictationSupported;
    public bool IsGpuAccelerationUnavailable => _whisper.IsGpuAccelerationUnavailable;
    /// <summary>
    /// This is the inverse of IsGpuAccelerationUnavailable, so the toggle greys out exactly when
    /// acceleration can't be used.
    /// </summary>
    public bool IsGpuToggleEnabled => !_whisper.IsGpuAccelerationUnavailable;

    public bool IsGpuRuntimeDownloadable => _whisper.IsGpuRuntimeDownloadable;
    /// <summary>
    /// While a restart is pending, the runtime is reported as not installed, so the installed state
    /// only shows once it is usable.
    /// </summary>
    public bool IsGpuRuntimeInstalled => _whisper.IsGpuRuntimeInstalled && !_whisper.IsGpuRestartRequired;
    public bool IsGpuRestartRequired => _whisper.IsGpuRestartRequired;
    public bool IsDownloadingGpuRuntime => _whisper.IsDownloadingGpuRuntime;
    public double GpuRuntimeProgress => _whisper.GpuRuntimeProgress;
    public string GpuRuntimeSize => _whisper.GpuRuntimeSize;
    public string? GpuRuntimeError => _whisper.GpuRuntimeError;
    public bool HasGpuRuntimeError => _whisper.HasGpuRuntimeError;
    public bool IsGpuRuntimeSuggested => _whisper.IsGpuRuntimeSuggested;

    public IAsyncRelayCommand DownloadGpuRuntimeCommand => _whisper.DownloadGpuRuntimeCommand;
    public IRelayCommand DismissGpuRuntimeSuggestionCommand => _whisper.DismissGpuRuntimeSuggestionCommand;
    public bool IsProTier => _whisper.IsProTier;
    public bool IsTrialPro => _whisper.IsTrialPro;
    /// <summary>
    /// The page is locked only when neither the full tier nor the trial tier applies.
    /// </summary>
    public bool IsLocked => !IsProTier && !IsTrialPro;

    /// <summary>Page dirty = either engine's dirty — an OR across the two.</summary>
    public bool IsDirty => _whisper.IsDirty || _llm.IsDirty;

    /// <summary>Supplied by the host window.</summary>
    public Func<Task>? PersistAsync { get; set; }
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    [ObservableProperty] private string _pageStatusMessage = string.Empty;
    [ObservableProperty] private string _totalStorageDisplay = "0 GB";

    public void TakeSnapshot()
    {
        _whisper.TakeSnapshot();
        _llm.TakeSnapshot();
        // The engine snapshots change IsDirty without raising it on this page, so the page raises
        // it itself.
        OnPropertyChanged(nameof(IsDirty));
    }

    public void RevertToSnapshot()
    {
        _whisper.RevertToSnapshot();
        _llm.RevertToSnapshot();
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task SavePageAsync()
    {
        if (PersistAsync != null)
        {
            await PersistAsync();
        }

        // The snapshot is taken after persisting, so a throwing PersistAsync leaves the page dirty
        // and skips the success toast.
        TakeSnapshot();
        ShowSuccessToast(_loc.GetString("status.settingsSaved"));
    }

    [RelayCommand]
    private async Task CancelPageAsync()
    {
        if (!IsDirty)
        {
            return;
        }

        // With no confirm callback supplied by the host, cancel reverts without asking.
        if (ConfirmDiscardAction != null)
        {
            var confirmed = await ConfirmDiscardAction();
            if (!confirmed)
            {
                return;
            }
        }

        RevertToSnapshot();
        ShowToast(_loc.GetString("status.changesReverted"), ToastSeverity.Info);
    }

    /// <summary>Called when the page is shown — refreshes both catalogs and recomputes storage.</summary>
    public async Task InitializeAsync()
    {
        await _whisper.RefreshModelsCommand.ExecuteAsync(null);
        await _llm.RefreshLocalModelsCommand.ExecuteAsync(null);
        RecalculateStorage();
    }

    [RelayCommand]
    private async Task RefreshAllAsync()
    {
        await _whisper.RefreshModelsCommand.ExecuteAsync(null);
        await _llm.RefreshLocalModelsCommand.ExecuteAsync(null);
        RecalculateStorage();
    }

    public void HandleWhisperModelDeleted(WhisperModelItemViewModel deleted)
    {
        // If the deleted model was the global ASR default, auto-switch to another downloaded
        // Whisper model — else warn that no default remains.
        var active = _whisper.ActiveAsrModel;
        // The match compares the active model's id with the deleted model's OnDeviceModelId, so
        // only the exact model matches.
        if (active != null && active.IsLocal
            && active.ModelId == OnDeviceModelId.ForWhisper(deleted.Info.Id))
        {
            // This takes the first downloaded model in collection order, excluding the deleted one
            // in case its IsDownloaded has not been cleared yet.
            var newDefault = WhisperModels.FirstOrDefault(m => m.IsDownloaded && m != deleted);
            if (newDefault != null)
            {
                _whisper.SelectedModelSize = newDefault.WhisperSize;
                ShowToast(_loc.GetString("settings.aiModels.deleteDefault.autoSwitch", newDefault.Name), ToastSeverity.Info);
            }
            else
            {
                _whisper.ActiveAsrModel = null;
                ShowToast(_loc.GetString("settings.aiModels.deleteDefault.warning"), ToastSeverity.Warning);
            }

            // Rebuild after choosing the fallback so the active-model picker doesn't keep
            // pointing at the just-deleted model.
            try
            {
                // The call is fire-and-forget: the catch only sees synchronous throws, and faults
                // from the returned task are not observed here.
                _ = _whisper.RebuildAvailableAsrModelsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to rebuild ASR pickers after delete");
            }
        }

        RecalculateStorage();
    }

    public void HandleLlmModelDeleted(LlmModelItemViewModel deleted)
    {
        // If the deleted model was the global text default, auto-switch to another downloaded
        // local LLM — else warn.
        var active = _llm.ActiveTextModel;
        // For LLMs the deleted model's OnDeviceModelId is built from its Id, as the tooltip does.
        if (active != null && active.IsLocal
            && active.ModelId == OnDeviceModelId.ForLlm(deleted.Info.Id))
        {
            var newDefault = LlmModels.FirstOrDefault(m => m.IsDownloaded && m != deleted);
            if (newDefault != null)
            {
                // Both id and name are set, so the active selection and its displayed name stay
                // consistent.
                _llm.ActiveLocalModelId = newDefault.Info.Id;
                _llm.ActiveLocalModelName = newDefault.Info.DisplayName;
                ShowToast(_loc.GetString("settings.aiModels.deleteDefault.autoSwitch", newDefault.Info.DisplayName), ToastSeverity.Info);
            }
            else
            {
                _llm.ActiveTextModel = null;
                ShowToast(_loc.GetString("settings.aiModels.deleteDefault.warning"), ToastSeverity.Warning);
            }

            // Rebuild after choosing the fallback so the active-model picker doesn't keep
            // pointing at the just-deleted model.
            try
            {
                _ = _llm.RebuildAvailableTextModelsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to rebuild text pickers after delete");
            }
        }

        RecalculateStorage();
    }

    /// <summary>Sums the catalog sizes of every downloaded Whisper and LLM model.</summary>
    public void RecalculateStorage()
    {
        // The total uses catalog SizeBytes rather than actual file sizes on disk.
        long totalBytes = 0;
        foreach (var m in WhisperModels)
        {
            if (m.IsDownloaded)
            {
                totalBytes += m.Info.SizeBytes;
            }
        }

        foreach (var m in LlmModels)
        {
            if (m.IsDownloaded)
            {
                totalBytes += m.Info.SizeBytes;
            }
        }

        // Decimal units (1000-based) are used. For example, 1,500,000,000 bytes shows as "1.5 GB",
        // 250,000,000 shows as "250 MB", and 0 shows as "0.0 KB".
        TotalStorageDisplay = totalBytes >= 1000000000
            ? $"{totalBytes / 1000000000.0:F1} GB"
            : totalBytes >= 1000000
                ? $"{totalBytes / 1000000.0:F0} MB"
                : $"{totalBytes / 1000.0:F1} KB";
    }

    /// <summary>
    /// Tooltip listing what is currently bound to a given model ("used in") —
    /// which workspaces and whether it's the global default, scanning the engines' pickers
    /// AND <see cref="WorkspacesSettingsViewModel"/>'s rows.
    /// </summary>
    public string GetWhisperUsageTooltip(WhisperModelSize size)
    {
        var usedIn = new List<string>();
        // The model is matched by its OnDeviceModelId built from the enum name, the same form the
        // picker and workspace rows store.
        var targetId = OnDeviceModelId.ForWhisper(size.ToString());

        if (_whisper.ActiveAsrModel?.ModelId == targetId)
        {
            usedIn.Add("Global Default");
        }

        // Workspaces store the preferred model id directly, so their rows are scanned here as well
        // as the engine's active model.
        foreach (var ws in _workspaces.Workspaces)
        {
            if (ws.PreferredAsrModelId == targetId)
            {
                usedIn.Add($"Workspace: {ws.Name}");
            }
        }

        // If no match is found, the tooltip says "Not in use". Otherwise it lists the global
        // default first, then workspaces in list order.
        return usedIn.Count > 0 ? $"Used in: {string.Join(", ", usedIn)}" : "Not in use";
    }

    public string GetLlmUsageTooltip(string localModelId)
    {
        var usedIn = new List<string>();
        var targetId = OnDeviceModelId.ForLlm(localModelId);

        if (_llm.ActiveTextModel?.ModelId == targetId)
        {
            usedIn.Add("Global Default");
        }

        foreach (var ws in _workspaces.Workspaces)
        {
            if (ws.PreferredTextModelId == targetId)
            {
                usedIn.Add($"Workspace: {ws.Name}");
            }
        }

        return usedIn.Count > 0 ? $"Used in: {string.Join(", ", usedIn)}" : "Not in use";
    }

    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // The engine replaced its collection instance, so the new instance must be wired and
            // the view told to rebind. Handlers on the old instance are not removed here.
            case nameof(WhisperModelSettingsViewModel.Models):
                WireItemWatchers(_whisper.Models);
                _whisper.Models.CollectionChanged += OnModelCollectionChanged;
                OnPropertyChanged(nameof(WhisperModels));
                RecalculateStorage();
                break;
            case nameof(LlmProviderSettingsViewModel.LocalModels):
                WireItemWatchers(_llm.LocalModels);
                _llm.LocalModels.CollectionChanged += OnModelCollectionChanged;
                OnPropertyChanged(nameof(LlmModels));
                RecalculateStorage();
                break;
            case nameof(LlmProviderSettingsViewModel.LocalContextSize):
                OnPropertyChanged(nameof(LocalContextSize));
                OnPropertyChanged(nameof(IsDirty));
                break;
            case nameof(WhisperModelSettingsViewModel.UseGpuForDictation):
                OnPropertyChanged(nameof(UseGpuForDictation));
                OnPropertyChanged(nameof(IsDirty));
                break;
            case nameof(WhisperModelSettingsViewModel.IsGpuAccelerationUnavailable):
                OnPropertyChanged(nameof(IsGpuAccelerationUnavailable));
                OnPropertyChanged(nameof(IsGpuToggleEnabled));
                break;
            case nameof(WhisperModelSettingsViewModel.IsGpuRuntimeDownloadable):
                OnPropertyChanged(nameof(IsGpuRuntimeDownloadable));
                break;
            case nameof(WhisperModelSettingsViewModel.IsGpuRuntimeSuggested):
                OnPropertyChanged(nameof(IsGpuRuntimeSuggested));
                break;
            // Both source properties raise both outputs, because IsGpuRuntimeInstalled here
            // depends on IsGpuRestartRequired.
            case nameof(WhisperModelSettingsViewModel.IsGpuRuntimeInstalled)
                or nameof(WhisperModelSettingsViewModel.IsGpuRestartRequired):
                OnPropertyChanged(nameof(IsGpuRuntimeInstalled));
                OnPropertyChanged(nameof(IsGpuRestartRequired));
                break;
            case nameof(WhisperModelSettingsViewModel.IsDownloadingGpuRuntime):
                OnPropertyChanged(nameof(IsDownloadingGpuRuntime));
                break;
            case nameof(WhisperModelSettingsViewModel.GpuRuntimeProgress):
                OnPropertyChanged(nameof(GpuRuntimeProgress));
                break;
            case nameof(WhisperModelSettingsViewModel.GpuRuntimeSize):
                OnPropertyChanged(nameof(GpuRuntimeSize));
                break;
            case nameof(WhisperModelSettingsViewModel.HasGpuRuntimeError)
                or nameof(WhisperModelSettingsViewModel.GpuRuntimeError):
                OnPropertyChanged(nameof(GpuRuntimeError));
                OnPropertyChanged(nameof(HasGpuRuntimeError));
                break;
            // Only the Whisper engine's IsDirty is forwarded here. LLM dirtiness reaches the page
            // through LocalContextSize.
            case nameof(WhisperModelSettingsViewModel.IsDirty):
                OnPropertyChanged(nameof(IsDirty));
                break;
        }
    }
}
