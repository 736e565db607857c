/*
 * Keeps an ordered, editable list of global vocabulary rows in step with a sync-aware
 * shared-settings store. LoadAsync fills Entries from the store. Each edit command changes Entries
 * and then calls SaveAsync, which reloads the stored data, replaces only its CustomVocabulary list
 * and writes it back. Any change to the collection or to a single row reruns RenumberEntries and
 * raises the character-count and limit notifications. The phrase-list limit comes from the active
 * built-in speech model in the platform catalog and falls back to 100. External store changes
 * trigger a reload through the dispatch delegate.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Services;
using BrasaVik.Core.Sync;
using BrasaVik.Shared.Sync;
using BrasaVik.Shared.Api;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.ViewModels;

public partial class GlobalVocabularyViewModel : ObservableObject
{
    private readonly ISyncedSettingsStore _store;
    /// <summary>
    /// Runs store-triggered reloads on whatever context the host supplies; the constructor defaults
    /// it to running the action inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly IPlatformModelCatalog? _modelCatalog;
    private readonly IAiProviderService? _aiProviderService;
    private readonly ILocalizationService? _localizationService;
    /// <summary>
    /// Written only by RenumberEntries and read by IsOverPhraseListLimit, so it counts keyword
    /// candidates rather than rows.
    /// </summary>
    private int _keywordCandidateCount;

    public const int CharLimit = 1024;
    private const string AzureSpeechProviderId = "azure_speech";
    /// <summary>
    /// Chooses the "skipped and removed" message key; it is only true while at least one rejected
    /// term is being shown.
    /// </summary>
    private bool _rejectionRemovedStoredEntries;

    [ObservableProperty]
    private bool _isHowItWorksExpanded;

    [ObservableProperty]
    private bool _isGlobalLayerOff;

    [ObservableProperty]
    private bool _saveFailed;

    [ObservableProperty]
    private bool _syncRefusedSecret;

    /// <summary>Plan 290 R11: true while the table is showing the paste-to-edit textarea.</summary>
    [ObservableProperty]
    private bool _isBulkEditMode;

    /// <summary>
    /// Compares keyword candidates, not rows, against the limit, so rows that are not candidates
    /// never push the list over.
    /// </summary>
    public bool IsOverPhraseListLimit => _keywordCandidateCount > EffectivePhraseListLimit;
    public bool IsPhraseListLimitedModelActive { get; private set; }
    public string PhraseListLimitBannerText => _localizationService?.GetString("settings.vocabulary.phraseListLimit.banner", PhraseListModelDisplayName, EffectivePhraseListLimit) ?? string.Empty;
    public bool ShowPhraseListLimitBanner => IsPhraseListLimitedModelActive && IsOverPhraseListLimit;
    public string TermTooLongMessage => _localizationService?.GetString("settings.vocabulary.termTooLong", 50) ?? string.Empty;
    public bool HasRejectedTerms => RejectedTerms.Count > 0;
    /// <summary>
    /// Formats the rejected count, the fixed length 50 and the comma-joined terms, and is empty
    /// when nothing was rejected.
    /// </summary>
    public string RejectedTermsMessage => RejectedTerms.Count == 0 ? string.Empty : (_localizationService?.GetString(_rejectionRemovedStoredEntries ? "settings.vocabulary.termsSkippedAndRemoved" : "settings.vocabulary.termsSkipped", RejectedTerms.Count, 50, string.Join(", ", RejectedTerms)) ?? string.Empty);

    public void ReportRejectedTerms(IEnumerable<string>? terms) => ReportRejectedTerms(terms, removedStoredEntries: false);

    private void ReportRejectedTerms(IEnumerable<string>? terms, bool removedStoredEntries)
    {
        // A null input yields an empty list and blank terms are dropped, so
        // ReportRejectedTerms(null) clears any earlier report.
        RejectedTerms = terms?.Where(term => !string.IsNullOrWhiteSpace(term)).ToList() ?? [];
        // Set only when the caller asked for it and at least one non-blank term survived the
        // filter.
        _rejectionRemovedStoredEntries = removedStoredEntries && RejectedTerms.Count > 0;
        OnPropertyChanged(nameof(RejectedTerms));
        OnPropertyChanged(nameof(HasRejectedTerms));
        OnPropertyChanged(nameof(RejectedTermsMessage));
    }

    private void ReportRejectedEntries(
        IEnumerable<VocabEntry> rejected,
        bool removedStoredEntries = false)
        => ReportRejectedTerms(rejected.Select(entry => entry.Term), removedStoredEntries);

    /// <summary>Tokenless route for its locked placement note (Plan 290 R8).</summary>
    public Action? NavigateToPersonalConfig { get; set; }

    public ObservableCollection<VocabularyRowViewModel> Entries { get; } = [];
    public int EffectivePhraseListLimit { get; private set; } = 50;
    public string PhraseListModelDisplayName { get; private set; } = string.Empty;

    /// <summary>
    /// Recomputes on each read from the current row values, passing no extra prompt lines and
    /// "inherit" as the third argument.
    /// </summary>
    public int CharCount => AsrPromptBuilder.EffectiveCharCount(
        Array.Empty<string>(), Entries.Select(entry => entry.ToEntry()), "inherit");

    public bool IsOverLimit => CharCount > CharLimit;

    /// <summary>
    /// The threshold is 80% of 1024, which is 819.2, so a count of 820 is near the limit and 1025
    /// is over it.
    /// </summary>
    public bool IsNearLimit => CharCount > CharLimit * 0.8d;

    [ObservableProperty]
    private string _bulkEditText = "";

    public IReadOnlyList<string> RejectedTerms { get; private set; } = [];

    /// <param name="store">The sync-aware shared-settings store — injected, never constructed
    /// inside the ViewModel (Plan 290 R1).</param>
    public GlobalVocabularyViewModel(
        ISyncedSettingsStore store,
        Action<Action>? dispatch = null,
        IPlatformModelCatalog? modelCatalog = null,
        IAiProviderService? aiProviderService = null,
        ILocalizationService? localizationService = null)
    {
        _store = store;
        _dispatch = dispatch ?? (action => action());
        _modelCatalog = modelCatalog;
        _aiProviderService = aiProviderService;
        _localizationService = localizationService;
        // Subscribing here means every Add, Remove, Move or Clear renumbers the rows and refreshes
        // the count notifications.
        Entries.CollectionChanged += OnEntriesChanged;
        if (_localizationService is not null) _localizationService.LanguageChanged += OnLocalizationLanguageChanged;
        _store.ExternalChangeApplied += OnExternalChangeApplied;
    }

    /// <summary>
    /// The reload task is discarded, so its failures are not observed here; LoadAsync itself
    /// swallows store load errors.
    /// </summary>
    private void OnExternalChangeApplied(object? sender, EventArgs e)
        => _dispatch(() => _ = LoadAsync());

    private void OnLocalizationLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(PhraseListLimitBannerText));
        OnPropertyChanged(nameof(TermTooLongMessage));
        OnPropertyChanged(nameof(RejectedTermsMessage));
    }

    private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RenumberEntries();
        NotifyCharCountChanged();
    }

    private void NotifyCharCountChanged()
    {
        OnPropertyChanged(nameof(CharCount));
        OnPropertyChanged(nameof(IsOverLimit));
        OnPropertyChanged(nameof(IsNearLimit));
        OnPropertyChanged(nameof(IsOverPhraseListLimit));
        OnPropertyChanged(nameof(ShowPhraseListLimitBanner));
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        SyncedSettingsData data;
        // If the load fails, the current rows and flags stay as they were and nothing is reported.
        try { data = await _store.LoadAsync(); }
        catch (Exception) { return; }

        IsGlobalLayerOff = !data.GlobalLayerMaster;
        // True when the scanner finds any secret field anywhere in the loaded settings, not only
        // in the vocabulary.
        SyncRefusedSecret = SyncSecretScanner.FindSecretFields(data).Count > 0;
        // Clears any rejection report left from an earlier edit before the rows are replaced.
        ReportRejectedTerms(null);
        Entries.Clear();
        // Each Add raises CollectionChanged, so the rows are renumbered once per entry during the
        // load.
        foreach (var entry in data.CustomVocabulary) Entries.Add(CreateRow(entry));
        await RefreshPhraseListLimitAsync();
        // Re-seeds an open bulk-edit draft so that it matches the reloaded rows.
        if (IsBulkEditMode) BulkEditText = FormatBulkEditText();
    }

    /// <summary>Appends a pasted batch (comma-separated, optional <c>=</c> replacement).</summary>
    [RelayCommand]
    public async Task AddBatchAsync(string raw)
    {
        var (accepted, rejected) = VocabularyTermValidation.Split(ParseBatch(raw));
        // Duplicate terms are matched case-insensitively against current rows and earlier batch
        // items, and the first one wins; for example "foo" is skipped when "Foo" is already
        // present.
        var existing = new HashSet<string>(Entries.Select(entry => entry.Term), StringComparer.OrdinalIgnoreCase);
        foreach (var entry in accepted)
        {
            if (existing.Add(entry.Term)) Entries.Add(CreateRow(entry));
        }

        ReportRejectedEntries(rejected);
        // Saves even when nothing was added, which also refreshes SaveFailed and
        // SyncRefusedSecret.
        await SaveAsync();
    }

    /// <summary>Creates normal vocabulary rows from user-supplied terms and saves them.</summary>
    public async Task AddDomainTermsAsync(IEnumerable<string> terms)
    {
        var (accepted, rejected) = VocabularyTermValidation.Split(terms);
        var existing = new HashSet<string>(Entries.Select(entry => entry.Term), StringComparer.OrdinalIgnoreCase);
        foreach (var term in accepted)
        {
            if (existing.Add(term))
                Entries.Add(CreateRow(new VocabEntry { Term = term, Replacement = string.Empty }));
        }
        ReportRejectedTerms(rejected);
        await SaveAsync();
    }

    [RelayCommand]
    public async Task RemoveAsync(VocabularyRowViewModel entry)
    {
        // Nothing is removed if the row is not in the list, but the save still runs.
        Entries.Remove(entry);
        await SaveAsync();
    }

    [RelayCommand]
    private void GoToPersonalConfig() => NavigateToPersonalConfig?.Invoke();

    /// <summary>Swaps the table area to a paste-to-edit textarea seeded with the current rows (Plan 290 R11).</summary>
    [RelayCommand]
    public void EnterBulkEdit()
    {
        BulkEditText = FormatBulkEditText();
        IsBulkEditMode = true;
    }

    /// <summary>Applies the pasted textarea as the rows, then saves.</summary>
    [RelayCommand]
    public async Task ApplyBulkEditAsync()
    {
        // Maps each current row's formatted line to the row itself, and the first row wins for
        // duplicate lines. This lets a stored row that fails validation survive when its line is
        // left unchanged.
        var existingRows = new Dictionary<string, VocabularyRowViewModel>(StringComparer.Ordinal);
        foreach (var row in Entries)
        {
            existingRows.TryAdd(FormatBulkLine(row.ToEntry()), row);
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validRows = new List<VocabularyRowViewModel>();
        var invalidEntries = new List<VocabEntry>();
        foreach (var entry in ParseBulkText(BulkEditText))
        {
            // Only the first occurrence of a term, compared case-insensitively, is used; later
            // duplicates are dropped without being reported.
            if (!seen.Add(entry.Term)) continue;
            // Valid entries become fresh rows; invalid ones are kept only when their exact line
            // matches an existing row, which is reused as is; all others are rejected.
            if (VocabularyTermValidation.IsValid(entry))
                validRows.Add(CreateRow(entry));
            else if (existingRows.TryGetValue(FormatBulkLine(entry), out var existingRow))
                validRows.Add(existingRow);
            else invalidEntries.Add(entry);
        }

        var keptLines = validRows.Select(row => FormatBulkLine(row.ToEntry())).ToHashSet(StringComparer.Ordinal);
        // True when something was rejected and at least one stored row that fails validation is
        // not among the kept lines, meaning this apply drops it from storage.
        var removedStoredEntries = invalidEntries.Count > 0 && Entries.Any(row =>
            !VocabularyTermValidation.IsValid(row.ToEntry()) &&
            !keptLines.Contains(FormatBulkLine(row.ToEntry())));
        // The list is cleared first so that the order of the rows follows the pasted text.
        Entries.Clear();
        foreach (var row in validRows) Entries.Add(row);
        ReportRejectedEntries(invalidEntries, removedStoredEntries);
        // Leaves bulk-edit mode before saving, but unlike ExitBulkEdit it keeps BulkEditText.
        IsBulkEditMode = false;
        await SaveAsync();
    }

    /// <summary>Discards the bulk-edit draft and returns to the table view (Plan 290 R11).</summary>
    [RelayCommand]
    public void ExitBulkEdit()
    {
        IsBulkEditMode = false;
        BulkEditText = string.Empty;
    }

    /// <summary>Load-Amend-Save through the sync-aware store (Plan 290 R1), re-mapping the
    /// global vocabulary layer only — never replacing the whole struct.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        try
        {
            // Reloads the latest stored data so that every other setting is written back as it
            // currently stands.
            var data = await _store.LoadAsync();
            data.CustomVocabulary = Entries.Select(entry => entry.ToEntry()).ToList();
            await _store.SaveAsync(data);
            SaveFailed = false;
            // Row drafts are committed only after a successful save; on failure they keep their
            // pending edits.
            foreach (var entry in Entries) entry.CommitDraft();
            SyncRefusedSecret = SyncSecretScanner.FindSecretFields(data).Count > 0;
        }
        catch (Exception) { SaveFailed = true; }
        // Runs on both the success and the failure path, so the bound counts are always refreshed.
        NotifyCharCountChanged();
    }

    /// <summary>Moves the row one position earlier and persists the new order (Plan 290 R11).</summary>
    [RelayCommand]
    public async Task MoveUpAsync(VocabularyRowViewModel entry)
    {
        var index = Entries.IndexOf(entry);
        // A row that is not found (-1) or is already first (0) leaves the order unchanged and
        // skips the save.
        if (index <= 0) return;
        Entries.Move(index, index - 1);
        await SaveAsync();
    }

    /// <summary>Moves the row one position later and persists the new order (Plan 290 R11).</summary>
    [RelayCommand]
    public async Task MoveDownAsync(VocabularyRowViewModel entry)
    {
        var index = Entries.IndexOf(entry);
        // A row that is not found or is already last leaves the order unchanged and skips the
        // save.
        if (index < 0 || index >= Entries.Count - 1) return;
        Entries.Move(index, index + 1);
        await SaveAsync();
    }

    /// <summary>Moves the row to the first position and persists the new order (Plan 290 R11).</summary>
    [RelayCommand]
    public async Task MoveToTopAsync(VocabularyRowViewModel entry)
    {
        var index = Entries.IndexOf(entry);
        if (index <= 0) return;
        Entries.Move(index, 0);
        await SaveAsync();
    }

    /// <summary>Moves the row to the last position and persists the new order (Plan 290 R11).</summary>
    [RelayCommand]
    public async Task MoveToBottomAsync(VocabularyRowViewModel entry)
    {
        var index = Entries.IndexOf(entry);
        if (index < 0 || index >= Entries.Count - 1) return;
        Entries.Move(index, Entries.Count - 1);
        await SaveAsync();
    }

    public void SetConfiguredPhraseListLimit(int? configuredLimit)
    {
        // Null, zero or negative values fall back to 50 and the result is capped at 100; for
        // example 150 becomes 100 and 30 stays 30.
        var requestedLimit = configuredLimit is > 0 ? configuredLimit.Value : 50;
        EffectivePhraseListLimit = Math.Min(requestedLimit, 100);
        OnPropertyChanged(nameof(EffectivePhraseListLimit));
        OnPropertyChanged(nameof(PhraseListLimitBannerText));
        RenumberEntries();
        NotifyCharCountChanged();
    }

    private async Task RefreshPhraseListLimitAsync()
    {
        // Without a catalog or a provider service, no model is marked as limiting, so the banner
        // stays hidden and up to 100 keywords are sent.
        if (_modelCatalog is null || _aiProviderService is null)
        {
            SetPhraseListModel(false, null);
            SetUnlimitedPhraseListLimit();
            return;
        }

        var active = await _aiProviderService.ResolveActiveModelAsync(ModelCapability.SpeechRecognition);
        // Only a built-in speech recognition model can impose a limit; otherwise the cap is 100.
        if (active is null || !active.IsBuiltIn)
        {
            SetPhraseListModel(false, null);
            SetUnlimitedPhraseListLimit();
            return;
        }

        var models = await _modelCatalog.FetchModelsAsync("audio");
        // The model is looked up in the "audio" catalog by exact, case-sensitive Id.
        var model = models.FirstOrDefault(candidate => string.Equals(candidate.Id, active.ModelApiId, StringComparison.Ordinal));
        var configuredLimit = ResolvePhraseListLimit(model);
        if (model is null || configuredLimit is null)
        {
            SetPhraseListModel(false, null);
            SetUnlimitedPhraseListLimit();
            return;
        }

        SetPhraseListModel(true, model.DisplayName);
        SetConfiguredPhraseListLimit(configuredLimit);
    }

    private static int? ResolvePhraseListLimit(PlatformModel? model)
    {
        // A positive limit on the model wins; otherwise an Azure Speech provider, matched
        // case-insensitively, gets 50, and any other model returns null, meaning no limit.
        if (model?.PhraseListLimit is > 0) return model.PhraseListLimit;
        if (!string.Equals(model?.Provider, AzureSpeechProviderId, StringComparison.OrdinalIgnoreCase))
            return null;
        return 50;
    }

    private void SetUnlimitedPhraseListLimit()
    {
        // 100 is also the hard ceiling that SetConfiguredPhraseListLimit and RenumberEntries
        // apply.
        EffectivePhraseListLimit = 100;
        OnPropertyChanged(nameof(EffectivePhraseListLimit));
        OnPropertyChanged(nameof(PhraseListLimitBannerText));
        RenumberEntries();
        NotifyCharCountChanged();
    }

    private void SetPhraseListModel(bool value, string? displayName)
    {
        var normalizedName = string.IsNullOrWhiteSpace(displayName) ? string.Empty : displayName;
        // Skips the notifications when neither the flag nor the normalized name has changed.
        if (IsPhraseListLimitedModelActive == value && string.Equals(PhraseListModelDisplayName, normalizedName, StringComparison.Ordinal))
        {
            return;
        }
        IsPhraseListLimitedModelActive = value;
        PhraseListModelDisplayName = normalizedName;
        OnPropertyChanged(nameof(IsPhraseListLimitedModelActive));
        OnPropertyChanged(nameof(PhraseListModelDisplayName));
        OnPropertyChanged(nameof(PhraseListLimitBannerText));
        OnPropertyChanged(nameof(ShowPhraseListLimitBanner));
    }

    private VocabularyRowViewModel CreateRow(VocabEntry entry)
        => new(entry, OnRowChanged);

    private void OnRowChanged()
    {
        RenumberEntries();
        NotifyCharCountChanged();
    }

    private void RenumberEntries()
    {
        // The walk below relies on candidates being ordered by ascending SourceIndex, matching
        // each candidate to its row with a single forward pointer.
        var candidates = AsrPromptBuilder.BuildGlobalKeywordCandidates(
            Entries.Select(entry => entry.ToEntry()).ToList());
        _keywordCandidateCount = candidates.Count;
        var candidateIndex = 0;
        var hasExceededLimit = false;
        for (var index = 0; index < Entries.Count; index++)
        {
            var row = Entries[index];
            var isKeywordCandidate = candidateIndex < candidates.Count
                && candidates[candidateIndex].SourceIndex == index;
            // Candidate numbers are 1-based in list order, and rows that are not candidates get 0.
            var keywordNumber = isKeywordCandidate ? ++candidateIndex : 0;
            var isSent = isKeywordCandidate
                && keywordNumber <= EffectivePhraseListLimit
                && keywordNumber <= 100;
            // Only the first candidate past the limit is flagged; with a limit of 50, the 51st
            // candidate is marked and the 52nd and later are not.
            var isOverLimit = isKeywordCandidate
                && !isSent
                && !hasExceededLimit;
            hasExceededLimit |= isOverLimit;
            // The arguments are the 1-based position, whether the row is sent, the over-limit
            // marker, and whether the row can move up or down.
            row.SetDisplayState(
                index + 1,
                isSent,
                isOverLimit,
                index > 0,
                index < Entries.Count - 1);
        }
    }

    private string FormatBulkEditText()
        => string.Join(Environment.NewLine, Entries.Select(entry => FormatBulkLine(entry.ToEntry())));

    /// <summary>
    /// Produces "Term=Replacement", or the bare term when there is no replacement, which is the
    /// form that ParseBulkText reads back.
    /// </summary>
    internal static string FormatBulkLine(VocabEntry entry)
        => entry.HasReplacement ? entry.Term + "=" + entry.Replacement : entry.Term;

    private static IReadOnlyList<VocabEntry> ParseBatch(string? raw)
        => ParseBulkText(raw);

    internal static IReadOnlyList<VocabEntry> ParseBulkText(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<VocabEntry>();

        var entries = new List<VocabEntry>();
        // Commas, CR and LF all separate items, and the empty piece between CR and LF is removed,
        // so a term cannot contain a comma.
        foreach (var item in raw.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first '=' splits the item; for example "a=b=c" gives the term "a" and the
            // replacement "b=c".
            var separatorIndex = item.IndexOf('=');
            string term;
            string replacement;
            if (separatorIndex >= 0)
            {
                term = item.Substring(0, separatorIndex).Trim();
                replacement = item.Substring(separatorIndex + 1).Trim();
                // Accepts an arrow form, so "foo => bar" gives the replacement "bar".
                if (replacement.StartsWith('>')) replacement = replacement.Substring(1).TrimStart();
            }
            else
            {
                term = item.Trim();
                replacement = string.Empty;
            }

            // Items with an empty term, such as "=bar", are dropped without being reported.
            if (!string.IsNullOrWhiteSpace(term))
                entries.Add(new VocabEntry { Term = term, Replacement = replacement });
        }
        return entries;
    }
}
