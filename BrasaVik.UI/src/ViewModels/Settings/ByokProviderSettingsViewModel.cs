/*
 * Manages the user-added (non-built-in) AI providers on a settings page. It loads each provider
 * with its models and API key, lets the user add, edit, save, cancel or delete entries, and writes
 * changes through IAiProviderService. Each item raises Save, Delete and Cancel events, and
 * CreateProviderItemViewModel wires them back to this class, so every write goes through here.
 * Dirtiness is derived from whether any item is in editing mode, so snapshot and revert copy no
 * data. After a save or delete, the Whisper and LLM pages rebuild their model lists, and the lock
 * state follows the Whisper page's tier flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class ByokProviderSettingsViewModel : ViewModelBase, ISettingsPage
{
    private readonly IAiProviderService _aiProviderService;
    private readonly WhisperModelSettingsViewModel _whisper;
    private readonly LlmProviderSettingsViewModel _llm;
    private readonly ILocalizationService _loc;
    private readonly ILogger<ByokProviderSettingsViewModel> _logger;

    public bool IsProTier => _whisper.IsProTier;
    public bool IsTrialPro => _whisper.IsTrialPro;
    /// <summary>
    /// Locked only when the user has neither full Pro nor trial Pro.
    /// </summary>
    public bool IsLocked => !IsProTier && !IsTrialPro;

    public Func<Task>? PersistAsync { get; set; }
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    [ObservableProperty] private ObservableCollection<CustomProviderItemViewModel> _providers = new();
    [ObservableProperty] private string _pageStatusMessage = string.Empty;

    public ByokProviderSettingsViewModel(
        IAiProviderService aiProviderService,
        WhisperModelSettingsViewModel whisper,
        LlmProviderSettingsViewModel llm,
        ILocalizationService localizationService,
        ILogger<ByokProviderSettingsViewModel> logger)
    {
        _aiProviderService = aiProviderService;
        _whisper = whisper;
        _llm = llm;
        _loc = localizationService;
        _logger = logger;
        // The tier lives on the Whisper page; a tier change re-evaluates the lock here.
        _whisper.PropertyChanged += (_, e) =>
        {
            // Only the two tier properties are forwarded, matched by name against this class's
            // identically named properties. IsLocked is raised as well because it is computed from
            // them and would otherwise not refresh.
            if (e.PropertyName is not (nameof(IsProTier) or nameof(IsTrialPro))) return;
            OnPropertyChanged(e.PropertyName);
            OnPropertyChanged(nameof(IsLocked));
        };
    }

    // ── Snapshot / Dirty ────────────────────────────────────────────────────

    public bool IsDirty => Providers.Any(p => p.IsEditing);

    /// <summary>
    /// Dirtiness is computed from the items' editing flags, so taking a snapshot only needs to
    /// re-raise IsDirty.
    /// </summary>
    public void TakeSnapshot()
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    public void RevertToSnapshot()
    {
        // ToList copies the matches first, because removing from Providers while enumerating it
        // would throw. Unsaved new items are discarded, and stored ones only leave editing mode.
        foreach (var p in Providers.Where(p => p.IsEditing).ToList())
        {
            if (p.IsNew)
                Providers.Remove(p);
            else
                p.IsEditing = false;
        }

        OnPropertyChanged(nameof(IsDirty));
    }

    // ── Load ────────────────────────────────────────────────────────────────

    public async Task LoadProvidersAsync()
    {
        try
        {
            var allProviders = await _aiProviderService.GetAllProvidersAsync();
            var providerVms = new ObservableCollection<CustomProviderItemViewModel>();

            // Built-in providers are skipped, and a custom provider with zero models is also left
            // out of the list.
            foreach (var provider in allProviders.Where(p => !p.IsBuiltIn))
            {
                var models = await _aiProviderService.GetModelsAsync(provider.Id);
                if (models.Count == 0) continue;

                var vm = CreateProviderItemViewModel();
                vm.LoadFrom(provider, models);
                // A provider without a stored key shows an empty key field.
                vm.ApiKey = await _aiProviderService.GetApiKeyAsync(provider.Id) ?? string.Empty;
                providerVms.Add(vm);
            }

            // The collection is replaced in one assignment, so bindings see a single change. On
            // failure the previous list stays and an error toast is shown instead.
            Providers = providerVms;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load BYOK providers");
            ShowErrorToast(_loc.GetString("status.failedToLoadModels"));
        }
    }

    // ── Add ─────────────────────────────────────────────────────────────────

    [RelayCommand]
    private void AddProvider()
    {
        // The new item starts in editing mode, so IsDirty stays true until it is saved or
        // cancelled.
        var vm = CreateProviderItemViewModel();
        vm.IsNew = true;
        vm.IsEditing = true;
        vm.DefaultCapability = ModelCapability.TextProcessing;
        Providers.Add(vm);
        OnPropertyChanged(nameof(IsDirty));
    }

    // ── Private ─────────────────────────────────────────────────────────────

    private List<string> BuildPresetOptions() =>
    [
        _loc.GetString("settings.llm.custom"),
        _loc.GetString("settings.llm.openai"),
        _loc.GetString("settings.llm.groqFast"),
        _loc.GetString("settings.llm.anthropic"),
        _loc.GetString("settings.whisper.azureOpenai"),
        _loc.GetString("settings.llm.openaiCompatible"),
    ];

    /// <summary>
    /// Every item gets its own preset list and handlers. The async lambdas become async void
    /// handlers, so the called methods catch their own exceptions.
    /// </summary>
    private CustomProviderItemViewModel CreateProviderItemViewModel()
    {
        var vm = new CustomProviderItemViewModel
        {
            DefaultCapability = ModelCapability.TextProcessing,
            PresetOptions = BuildPresetOptions(),
        };
        vm.SaveRequested += async (s, _) => await SaveProviderAsync((CustomProviderItemViewModel)s!);
        vm.DeleteRequested += async (s, _) => await DeleteProviderAsync((CustomProviderItemViewModel)s!);
        vm.CancelRequested += (s, _) => CancelProvider((CustomProviderItemViewModel)s!);
        return vm;
    }

    private async Task SaveProviderAsync(CustomProviderItemViewModel vm)
    {
        try
        {
            var provider = vm.ToProvider();
            provider.UpdatedAtUtc = DateTime.UtcNow;

            // IsNew is cleared only after the create succeeds, so a failed create is attempted as
            // a create again on the next save.
            if (vm.IsNew)
            {
                await _aiProviderService.CreateProviderAsync(provider);
                vm.IsNew = false;
            }
            else
            {
                await _aiProviderService.UpdateProviderAsync(provider);
            }

            // An empty key field skips the call, so any stored key is left untouched.
            if (!string.IsNullOrEmpty(vm.ApiKey))
                await _aiProviderService.SaveApiKeyAsync(provider.Id, vm.ApiKey);

            // Stored models whose Id is not among the item's already-saved lines are deleted.
            // Example: stored {A, B, C} with lines A, C and one new line deletes B.
            var existingModels = await _aiProviderService.GetModelsAsync(provider.Id);
            var currentIds = vm.Models.Where(m => !m.IsNew).Select(m => m.Id).ToHashSet();

            foreach (var existing in existingModels)
            {
                if (!currentIds.Contains(existing.Id))
                    await _aiProviderService.DeleteModelAsync(existing.Id);
            }

            // This lookup lets unchanged lines skip the update call below.
            var existingById = existingModels.ToDictionary(m => m.Id);

            foreach (var lineItem in vm.Models)
            {
                var model = new AiModel
                {
                    Id = lineItem.Id,
                    ProviderId = provider.Id,
                    ModelId = lineItem.ModelId,
                    DisplayName = lineItem.DisplayName,
                    Capabilities = lineItem.Capabilities,
                    Temperature = lineItem.GetTemperature(),
                    MaxAudioSeconds = lineItem.MaxAudioSeconds,
                    MaxContextTokens = lineItem.GetClampedMaxContextTokens(false),
                };

                if (lineItem.IsNew)
                {
                    await _aiProviderService.CreateModelAsync(model);
                    lineItem.IsNew = false;
                    continue;
                }

                if (existingById.TryGetValue(model.Id, out var previous))
                {
                    // The update is sent only when at least one persisted field differs. A non-new
                    // line whose Id is not among the stored models is neither created nor updated.
                    if (previous.ModelId == model.ModelId &&
                        previous.DisplayName == model.DisplayName &&
                        previous.Capabilities == model.Capabilities &&
                        previous.Temperature == model.Temperature &&
                        previous.MaxAudioSeconds == model.MaxAudioSeconds &&
                        previous.MaxContextTokens == model.MaxContextTokens)
                        continue;

                    await _aiProviderService.UpdateModelAsync(model);
                }
            }

            // Editing ends only after every write succeeds. On an exception the item stays in
            // editing mode and shows the error in TestResult.
            vm.IsEditing = false;

            // The other settings pages rebuild their model lists so that added or removed models
            // appear in their pickers.
            await _whisper.RebuildAvailableAsrModelsAsync();
            await _llm.RebuildAvailableTextModelsAsync();

            OnPropertyChanged(nameof(IsDirty));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save provider {ProviderId}", vm.Id);
            vm.TestResult = _loc.GetString("status.error", ex.Message);
        }
    }

    private async Task DeleteProviderAsync(CustomProviderItemViewModel vm)
    {
        try
        {
            // A new item was never stored, so it is only removed from the list.
            if (!vm.IsNew)
                await _aiProviderService.DeleteProviderAsync(vm.Id);

            Providers.Remove(vm);
            await _whisper.RebuildAvailableAsrModelsAsync();
            await _llm.RebuildAvailableTextModelsAsync();
            OnPropertyChanged(nameof(IsDirty));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete provider {ProviderId}", vm.Id);
            vm.TestResult = _loc.GetString("status.error", ex.Message);
        }
    }

    private void CancelProvider(CustomProviderItemViewModel vm)
    {
        // Mirrors RevertToSnapshot for a single item.
        if (vm.IsNew)
            Providers.Remove(vm);
        else
            vm.IsEditing = false;

        OnPropertyChanged(nameof(IsDirty));
    }
}
