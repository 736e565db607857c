using System.Collections.ObjectModel;
using BrasaVik.Abstractions.Settings;
using CommunityToolkit.Mvvm.Input;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Models ➔ Global Defaults page: the default speech and text models. The pickers, lists, tier flags and
/// downloads belong to the ASR and text page view models; this page keeps its own snapshot for Save/Cancel.
/// </summary>
public partial class GlobalDefaultModelsViewModel : ViewModelBase, ISettingsPage
{
    private readonly WhisperModelSettingsViewModel _asr;
    private readonly LlmProviderSettingsViewModel _text;
    private (Guid? Asr, Guid? Text, int TokenLimit) _snapshot;

    public GlobalDefaultModelsViewModel(WhisperModelSettingsViewModel asr, LlmProviderSettingsViewModel text)
    {
        _asr = asr;
        _text = text;
        _asr.PropertyChanged += (_, e) => Relay(e.PropertyName switch
        {
            nameof(WhisperModelSettingsViewModel.AvailableAsrModels) => [nameof(AsrModels)],
            nameof(WhisperModelSettingsViewModel.ActiveAsrModel) => [nameof(SelectedAsrModel), nameof(IsDirty), nameof(HasChanges)],
            nameof(WhisperModelSettingsViewModel.IsProTier) => [nameof(IsProTier)],
            nameof(WhisperModelSettingsViewModel.IsTrialPro) => [nameof(IsTrialPro)],
            _ => [],
        });
        _text.PropertyChanged += (_, e) => Relay(e.PropertyName switch
        {
            nameof(LlmProviderSettingsViewModel.AvailableTextModels) => [nameof(TextModels)],
            nameof(LlmProviderSettingsViewModel.ActiveTextModel) => [nameof(SelectedTextModel), nameof(ShowRawTranscriptionNote),
                nameof(ShowTokenLimit), nameof(TokenLimitMaximum), nameof(IsDirty), nameof(HasChanges)],
            nameof(LlmProviderSettingsViewModel.MasterRefinementEnabled) => [nameof(IsRefinementEnabled), nameof(ShowMasterRefinementOffHint)],
            nameof(LlmProviderSettingsViewModel.ActiveTextModelMaxContextTokens) => [nameof(TokenLimit), nameof(IsDirty), nameof(HasChanges)],
            _ => [],
        });
    }

    private void Relay(string[] names)
    {
        foreach (var name in names) OnPropertyChanged(name);
    }

    public ObservableCollection<ModelPickerItem> AsrModels => _asr.AvailableAsrModels;
    public ObservableCollection<ModelPickerItem> TextModels => _text.AvailableTextModels;
    public bool IsProTier => _asr.IsProTier;
    public bool IsTrialPro => _asr.IsTrialPro;

    /// <summary>Retired models and, without Pro or the Pro trial, BYOK models are refused.</summary>
    private bool CanPick(ModelPickerItem? m) => m is null || m.IsAvailable && (m.Category != ModelCategory.Byok || IsProTier || IsTrialPro);

    public ModelPickerItem? SelectedAsrModel
    {
        get => _asr.ActiveAsrModel;
        set { if (CanPick(value)) _asr.ActiveAsrModel = value; else OnPropertyChanged(); }
    }

    public ModelPickerItem? SelectedTextModel
    {
        get => _text.ActiveTextModel;
        set { if (CanPick(value)) _text.ActiveTextModel = value; else OnPropertyChanged(); }
    }

    public bool IsRefinementEnabled => _text.MasterRefinementEnabled;
    public bool ShowMasterRefinementOffHint => !_text.MasterRefinementEnabled;
    public bool ShowRawTranscriptionNote => _text.IsBuiltInRefinementSelected;
    public bool ShowTokenLimit => _text.IsActiveTextModelTokenLimitVisible;
    public decimal TokenLimitMaximum => _text.ActiveTextModelTokenLimitMaximum;

    public decimal? TokenLimit
    {
        get => _text.ActiveTextModelMaxContextTokens;
        set => _text.ActiveTextModelMaxContextTokens = (int)Math.Clamp(value ?? 50_000, 50_000, TokenLimitMaximum);
    }

    public Func<Task>? PersistAsync { get; set; }
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    public bool IsDirty => (_asr.ActiveAsrModel?.ModelId, _text.ActiveTextModel?.ModelId, _text.ActiveTextModelMaxContextTokens) != _snapshot;
    public bool HasChanges => IsDirty;

    public void TakeSnapshot()
    {
        _snapshot = (_asr.ActiveAsrModel?.ModelId, _text.ActiveTextModel?.ModelId, _text.ActiveTextModelMaxContextTokens);
        Relay([nameof(IsDirty), nameof(HasChanges)]);
    }

    public void RevertToSnapshot()
    {
        _asr.ActiveAsrModel = AsrModels.FirstOrDefault(m => m.ModelId == _snapshot.Asr);
        _text.ActiveTextModel = TextModels.FirstOrDefault(m => m.ModelId == _snapshot.Text);
        _text.ActiveTextModelMaxContextTokens = _snapshot.TokenLimit;
        Relay([nameof(IsDirty), nameof(HasChanges)]);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (PersistAsync is not null)
            await PersistAsync();
        // The lifecycle slice does not carry the per-model token cap, so it is written here.
        await _text.PersistActiveTextModelTokenLimitAsync();
        // The two model pages show the same picks, so they take the saved state as their baseline too.
        _asr.TakeSnapshot();
        _text.TakeSnapshot();
        TakeSnapshot();
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        if (!IsDirty) return;
        if (ConfirmDiscardAction is not null && !await ConfirmDiscardAction()) return;
        RevertToSnapshot();
    }

    public Task HandleAsrDownloadAsync(ModelDownloadEventArgs e) => _asr.HandleModelDownloadAsync(e);

    public Task HandleTextDownloadAsync(ModelDownloadEventArgs e) => _text.HandleModelDownloadAsync(e);
}
