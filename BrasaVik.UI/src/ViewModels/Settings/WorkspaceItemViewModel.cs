/*
 * Backs one editable workspace row in the settings screen. It loads a Workspace into observable
 * properties and keeps a snapshot of the last saved values, so IsDirty can compare against it. It
 * links the comma-separated vocabulary text to a chip editor in both directions, with a guard flag
 * so that neither side rebuilds the other from its own output. It works out display values such as
 * the vocabulary character budget, the tag summary and the status text. ToWorkspace turns the
 * edited state back into a Workspace. TakeSnapshot should run after loading or saving, so that the
 * dirty check has a baseline.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Asr;
using BrasaVik.Core.ViewModels;
using BrasaVik.Shared.Sync;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class WorkspaceItemViewModel : ObservableObject
{
    /// <summary>
    /// Six candidate colours for the workspace's marker dot, picked by Id rather than stored.
    /// </summary>
    private static readonly string[] DotPalette =
    [
        "#FF6B47",
        "#C5F74F",
        "#7FB2FF",
        "#6FCF8E",
        "#F2C14E",
        "#B794F6",
    ];

    /// <summary>
    /// Built lazily and cached, so each Id always resolves to the same palette entry for the life
    /// of this instance.
    /// </summary>
    private Avalonia.Media.IBrush? _dotColor;
    /// <summary>
    /// The hash is cast to uint before the modulo so a negative hash can't give a negative index;
    /// for example, a hash of -7 becomes 4294967289, and 4294967289 % 6 selects entry 3.
    /// </summary>
    public Avalonia.Media.IBrush DotColor =>
        _dotColor ??= new SolidColorBrush(
            Avalonia.Media.Color.Parse(DotPalette[(int)((uint)Id.GetHashCode() % (uint)DotPalette.Length)]));

    /// <summary>
    /// Shared by all instances; while it is null, the display strings fall back to the English
    /// literals written inline.
    /// </summary>
    public static ILocalizationService? Loc { get; set; }

    public Guid Id { get; }
    public DateTime CreatedAtUtc { get; }
    /// <summary>
    /// Holds the same dictionary instance as the source Workspace, and ToWorkspace passes it on
    /// again.
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; }

    /// <summary>
    /// Baseline for IsDirty. Entries are recorded only by their count; changes to an entry's
    /// content are picked up through each entry's own IsDirty instead.
    /// </summary>
    private record struct WorkspaceSnapshot(
        string Name, string TagsText, string VocabulariesText, string PreferredLanguage,
        Guid? PreferredAsrModelId, Guid? PreferredTextModelId, bool AiRefinementDisabled,
        bool LowercaseInitialCharacter, int EntryCount,
        string GlobalLayerPersonalContext, string GlobalLayerVocabulary, bool IsDefault);

    /// <summary>
    /// Starts as the default struct (null strings, zero count), so until TakeSnapshot runs, IsDirty
    /// compares against those values.
    /// </summary>
    private WorkspaceSnapshot _snapshot;

    [ObservableProperty] private string _name;
    [ObservableProperty] private WorkspaceStatus _status;
    [ObservableProperty] private string _tagsText;
    [ObservableProperty] private string _vocabulariesText;
    /// <summary>
    /// IsPinned and IsSelected are not part of the snapshot, so changing them never makes the row
    /// dirty.
    /// </summary>
    [ObservableProperty] private bool _isPinned;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isDefault;

    [ObservableProperty] private string _preferredLanguage;
    [ObservableProperty] private Guid? _preferredAsrModelId;
    [ObservableProperty] private Guid? _preferredTextModelId;
    [ObservableProperty] private bool _aiRefinementDisabled;
    [ObservableProperty] private bool _lowercaseInitialCharacter;

    /// <summary>
    /// Holds one of "inherit", "on" or "off", which the radio-style bool properties below read and
    /// write; "inherit" is also the value left out of Metadata.
    /// </summary>
    [ObservableProperty] private string _globalLayerPersonalContext = "inherit";
    [ObservableProperty] private string _globalLayerVocabulary = "inherit";

    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnStatusChanged(WorkspaceStatus value)
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnTagsTextChanged(string value)
    {
        OnPropertyChanged(nameof(TagsSummary));
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnVocabulariesTextChanged(string value)
    {
        // The chip rebuild is skipped when this change came from WriteChipsToText, but the counts
        // and IsDirty are refreshed in either case.
        SyncChipsFromText();
        NotifyVocabularyCountChanged();
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnIsDefaultChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnPreferredLanguageChanged(string value)
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnPreferredAsrModelIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnPreferredTextModelIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnAiRefinementDisabledChanged(bool value)
    {
        OnPropertyChanged(nameof(AiRefinementEnabled));
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnLowercaseInitialCharacterChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    partial void OnGlobalLayerPersonalContextChanged(string value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(GlobalLayerPersonalContextInherit));
        OnPropertyChanged(nameof(GlobalLayerPersonalContextOn));
        OnPropertyChanged(nameof(GlobalLayerPersonalContextOff));
    }

    partial void OnGlobalLayerVocabularyChanged(string value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(GlobalLayerVocabularyInherit));
        OnPropertyChanged(nameof(GlobalLayerVocabularyOn));
        OnPropertyChanged(nameof(GlobalLayerVocabularyOff));
        // The character count depends on this mode, so it has to be recomputed here as well as
        // when the text changes.
        NotifyVocabularyCountChanged();
    }

    /// <summary>
    /// Calls e.IsDirty on each entry on every read; entry edits reach the UI only when
    /// NotifyDirtyChanged is called, because no per-entry subscription exists here.
    /// </summary>
    public bool IsDirty =>
        Name != _snapshot.Name
        || TagsText != _snapshot.TagsText
        || VocabulariesText != _snapshot.VocabulariesText
        || PreferredLanguage != _snapshot.PreferredLanguage
        || PreferredAsrModelId != _snapshot.PreferredAsrModelId
        || PreferredTextModelId != _snapshot.PreferredTextModelId
        || AiRefinementDisabled != _snapshot.AiRefinementDisabled
        || LowercaseInitialCharacter != _snapshot.LowercaseInitialCharacter
        || GlobalLayerPersonalContext != _snapshot.GlobalLayerPersonalContext
        || GlobalLayerVocabulary != _snapshot.GlobalLayerVocabulary
        || IsDefault != _snapshot.IsDefault
        || Entries.Count != _snapshot.EntryCount
        || Entries.Any(e => e.IsDirty);

    /// <summary>
    /// Inverse view of AiRefinementDisabled for bindings; the guard avoids a redundant assignment
    /// when the value already matches.
    /// </summary>
    public bool AiRefinementEnabled
    {
        get => !AiRefinementDisabled;
        set
        {
            if (AiRefinementDisabled == !value) return;
            AiRefinementDisabled = !value;
        }
    }

    public ObservableCollection<WorkspaceEntryItemViewModel> Entries { get; } = [];

    /// <summary>
    /// Each of these category lists is a fresh copy on every read, so bound views refresh only when
    /// NotifyCategoryEntriesChanged raises their names.
    /// </summary>
    public IReadOnlyList<WorkspaceEntryItemViewModel> ToneStyleEntries =>
        Entries.Where(e => e.Category is WorkspaceEntryCategory.ToneAdjustment or WorkspaceEntryCategory.OutputStyle).ToList();
    public IReadOnlyList<WorkspaceEntryItemViewModel> DomainEntries =>
        Entries.Where(e => e.Category == WorkspaceEntryCategory.DomainContext).ToList();
    public IReadOnlyList<WorkspaceEntryItemViewModel> CustomEntries =>
        Entries.Where(e => e.Category == WorkspaceEntryCategory.CustomInstruction).ToList();

    public bool HasToneStyleEntries => ToneStyleEntries.Count > 0;
    public bool HasDomainEntries => DomainEntries.Count > 0;
    public bool HasCustomEntries => CustomEntries.Count > 0;

    public bool IsActive => Status == WorkspaceStatus.Active;
    public string StatusText => !IsActive
        ? (Loc?.GetString("workspaces.inactive") ?? "Inactive")
        : (Loc?.GetString("workspaces.active") ?? "Active");
    public bool HasEntries => Entries.Count > 0;
    public bool IsAnyEntryEditing => Entries.Any(e => e.IsEditing);

    /// <summary>
    /// Entries' IsEditing flags aren't observed here, so whoever toggles editing on an entry must
    /// call this to refresh IsAnyEntryEditing.
    /// </summary>
    public void NotifyEditingChanged()
    {
        OnPropertyChanged(nameof(IsAnyEntryEditing));
    }

    public void NotifyDirtyChanged()
    {
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Called on every Entries collection change and should also be called after an entry's
    /// Category changes, since that doesn't alter the collection.
    /// </summary>
    public void NotifyCategoryEntriesChanged()
    {
        OnPropertyChanged(nameof(ToneStyleEntries));
        OnPropertyChanged(nameof(DomainEntries));
        OnPropertyChanged(nameof(CustomEntries));
        OnPropertyChanged(nameof(HasToneStyleEntries));
        OnPropertyChanged(nameof(HasDomainEntries));
        OnPropertyChanged(nameof(HasCustomEntries));
    }

    /// <summary>
    /// Vocabulary terms synced globally; used for the workspace's pooled totals.
    /// </summary>
    public IReadOnlyList<VocabEntry> GlobalVocabulary
    {
        get => _globalVocabulary;
        set
        {
            // A null list is replaced with an empty array so the character count never receives
            // null.
            _globalVocabulary = value ?? Array.Empty<VocabEntry>();
            NotifyVocabularyCountChanged();
        }
    }

    private IReadOnlyList<VocabEntry> _globalVocabulary = Array.Empty<VocabEntry>();

    /// <summary>
    /// Character count of the workspace terms against the effective vocabulary pool.
    /// </summary>
    public int VocabularyCharCount =>
        AsrPromptBuilder.EffectiveCharCount(
            ParseCommaSeparated(VocabulariesText), GlobalVocabulary, GlobalLayerVocabulary);
    public string VocabularyCountDisplay =>
        Loc?.GetString("workspaces.vocabCount", VocabularyCharCount, VocabularyCharLimit)
        ?? $"{VocabularyCharCount} / {VocabularyCharLimit} chars";
    /// <summary>
    /// Near the limit starts above 819.2 characters, which is 80% of 1024: a count of 820 is near
    /// the limit, while 819 is not; over the limit starts at 1025.
    /// </summary>
    public bool VocabularyNearLimit => VocabularyCharCount > VocabularyCharLimit * 0.8;
    public bool VocabularyOverLimit => VocabularyCharCount > VocabularyCharLimit;

    private void NotifyVocabularyCountChanged()
    {
        OnPropertyChanged(nameof(VocabularyCharCount));
        OnPropertyChanged(nameof(VocabularyCountDisplay));
        OnPropertyChanged(nameof(VocabularyNearLimit));
        OnPropertyChanged(nameof(VocabularyOverLimit));
    }

    /// <summary>
    /// Shows up to two tags in full and counts the rest; if parsing yields a, b, c and d, the
    /// summary reads "a, b +2". An empty parse gives the localized "no tags" text.
    /// </summary>
    public string TagsSummary =>
        ParseCommaSeparated(TagsText) is var tags && tags.Count > 0
            ? tags.Count <= 2 ? string.Join(", ", tags) : $"{tags[0]}, {tags[1]} +{tags.Count - 2}"
            : Loc?.GetString("workspaces.noTags") ?? "No tags";

    private const int VocabularyCharLimit = 1024;

    /// <summary>
    /// Owns the chip list; VocabulariesText remains the value that is saved and compared for
    /// dirtiness.
    /// </summary>
    private readonly WorkspaceVocabularyChipEditor _chipEditor = new();
    /// <summary>
    /// Set while chips and text are being pushed into each other, so that the text-changed hook
    /// doesn't parse back text the chips just produced.
    /// </summary>
    private bool _syncingChips;

    public ObservableCollection<VocabularyChipViewModel> VocabularyChips => _chipEditor.Chips;

    /// <summary>Terms over the 50-char cap.</summary>
    public IReadOnlyList<string> OverLongVocabularyTerms => _chipEditor.OverLongTerms;

    public bool HasOverLongVocabularyTerms => _chipEditor.HasOverLongTerms;

    /// <summary>
    /// Passes 50 as the format argument and is an empty string when no localization service is set.
    /// </summary>
    public string VocabularyTermTooLongMessage =>
        Loc?.GetString("settings.vocabulary.termTooLong", 50) ?? string.Empty;

    private void NotifyVocabularyTermValidityChanged()
    {
        OnPropertyChanged(nameof(OverLongVocabularyTerms));
        OnPropertyChanged(nameof(HasOverLongVocabularyTerms));
        OnPropertyChanged(nameof(VocabularyTermTooLongMessage));
    }

    /// <summary>
    /// Assigns backing fields directly, so none of the On...Changed hooks run during construction;
    /// that is why the chips are synced explicitly afterwards.
    /// </summary>
    public WorkspaceItemViewModel(Workspace workspace)
    {
        Id = workspace.Id;
        CreatedAtUtc = workspace.CreatedAtUtc;
        Metadata = workspace.Metadata;
        _name = workspace.Name;
        _status = workspace.Status;
        _tagsText = string.Join(", ", workspace.Tags);
        _vocabulariesText = string.Join(", ", workspace.Vocabularies);
        _preferredLanguage = workspace.PreferredLanguage;
        _preferredAsrModelId = workspace.PreferredAsrModelId;
        _preferredTextModelId = workspace.PreferredTextModelId;
        _aiRefinementDisabled = workspace.AiRefinementDisabled;
        _lowercaseInitialCharacter = workspace.LowercaseInitialCharacter;
        _isDefault = workspace.IsDefault;
        _globalLayerPersonalContext = GetMetadataString(workspace, "globalLayer.personalContext", "inherit");
        _globalLayerVocabulary = GetMetadataString(workspace, "globalLayer.vocabulary", "inherit");
        SyncChipsFromText();
        // Any add, remove, move or reset changes the entry count or order that IsDirty and the
        // category lists depend on.
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasEntries));
            OnPropertyChanged(nameof(IsDirty));
            NotifyCategoryEntriesChanged();
            // Fires on add / delete / reorder — the transitions IsDirty must follow.
        };
    }

    /// <summary>
    /// Radio-button adapters for the two global-layer settings: only a true value writes, so a
    /// button being cleared by its group never overwrites the choice just made.
    /// </summary>
    public bool GlobalLayerPersonalContextInherit { get => GlobalLayerPersonalContext == "inherit"; set { if (value) GlobalLayerPersonalContext = "inherit"; } }
    public bool GlobalLayerPersonalContextOn { get => GlobalLayerPersonalContext == "on"; set { if (value) GlobalLayerPersonalContext = "on"; } }
    public bool GlobalLayerPersonalContextOff { get => GlobalLayerPersonalContext == "off"; set { if (value) GlobalLayerPersonalContext = "off"; } }
    public bool GlobalLayerVocabularyInherit { get => GlobalLayerVocabulary == "inherit"; set { if (value) GlobalLayerVocabulary = "inherit"; } }
    public bool GlobalLayerVocabularyOn { get => GlobalLayerVocabulary == "on"; set { if (value) GlobalLayerVocabulary = "on"; } }
    public bool GlobalLayerVocabularyOff { get => GlobalLayerVocabulary == "off"; set { if (value) GlobalLayerVocabulary = "off"; } }

    /// <summary>
    /// The flag makes re-entrant calls return at once, and finally clears it even if the editor
    /// throws; validity is raised after the flag is cleared.
    /// </summary>
    private void SyncChipsFromText()
    {
        if (_syncingChips)
        {
            return;
        }

        _syncingChips = true;
        try
        {
            _chipEditor.SyncFromText(VocabulariesText);
        }
        finally
        {
            _syncingChips = false;
        }
        NotifyVocabularyTermValidityChanged();
    }

    /// <summary>
    /// A term the editor doesn't remove leaves the text untouched, so there is no property change
    /// and no dirty flag.
    /// </summary>
    public void RemoveVocabularyChip(string term)
    {
        if (!_chipEditor.Remove(term))
        {
            return;
        }

        WriteChipsToText();
    }

    /// <summary>
    /// The assignment fires OnVocabulariesTextChanged, which skips re-syncing because of the flag
    /// but still updates counts and IsDirty; if the text comes out unchanged, no hook fires.
    /// </summary>
    private void WriteChipsToText()
    {
        _syncingChips = true;
        try
        {
            VocabulariesText = _chipEditor.ToText();
        }
        finally
        {
            _syncingChips = false;
        }
        NotifyVocabularyTermValidityChanged();
    }

    public void AddVocabularyTerm(string input)
    {
        if (!_chipEditor.Add(input))
        {
            return;
        }

        WriteChipsToText();
    }

    /// <summary>Import — replaces the workspace's terms.</summary>
    public void ReplaceVocabularyTerms(IEnumerable<string> terms)
    {
        // Writes back unconditionally, unlike the single-term methods, which stop when the editor
        // reports no change.
        _chipEditor.ReplaceAll(terms);
        WriteChipsToText();
    }

    /// <summary>Import — appends the terms.</summary>
    public void AddVocabularyTerms(IEnumerable<string> terms)
    {
        _chipEditor.AddAll(terms);
        WriteChipsToText();
    }

    /// <summary>
    /// Call this after loading or saving, so that the current values become the clean baseline and
    /// IsDirty turns false, provided no entry reports itself dirty.
    /// </summary>
    public void TakeSnapshot()
    {
        _snapshot = new WorkspaceSnapshot(
            Name, TagsText, VocabulariesText, PreferredLanguage,
            PreferredAsrModelId, PreferredTextModelId,
            AiRefinementDisabled, LowercaseInitialCharacter, Entries.Count,
            GlobalLayerPersonalContext, GlobalLayerVocabulary, IsDefault);
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Each assignment goes through its property, so the change hooks fire and the vocabulary chips
    /// are rebuilt from the restored text. Entries, Status and pin or selection state are left as
    /// they are, so IsDirty can stay true if the entries differ.
    /// </summary>
    public void RevertToSnapshot()
    {
        Name = _snapshot.Name;
        TagsText = _snapshot.TagsText;
        VocabulariesText = _snapshot.VocabulariesText;
        PreferredLanguage = _snapshot.PreferredLanguage;
        PreferredAsrModelId = _snapshot.PreferredAsrModelId;
        PreferredTextModelId = _snapshot.PreferredTextModelId;
        AiRefinementDisabled = _snapshot.AiRefinementDisabled;
        LowercaseInitialCharacter = _snapshot.LowercaseInitialCharacter;
        GlobalLayerPersonalContext = _snapshot.GlobalLayerPersonalContext;
        GlobalLayerVocabulary = _snapshot.GlobalLayerVocabulary;
        IsDefault = _snapshot.IsDefault;
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Adopt a default-star change made outside the edit form (menu / home card /
    /// double-click) without clobbering unrelated unsaved edits: only IsDefault is
    /// adopted, and the snapshot tracks it so IsDirty stays truthful.
    /// </summary>
    public void SyncDefaultBaseline(bool isDefault)
    {
        // Setting IsDefault first raises IsDirty against the old baseline; the snapshot is then
        // updated and IsDirty raised again so it ends up false for this field.
        IsDefault = isDefault;
        _snapshot = _snapshot with { IsDefault = isDefault };
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Tags and vocabulary are parsed again from their text forms, and UpdatedAtUtc is set to the
    /// current time on every call.
    /// </summary>
    public Workspace ToWorkspace()
    {
        var ws = new Workspace
        {
            Id = Id,
            Name = Name,
            Status = Status,
            Tags = ParseCommaSeparated(TagsText),
            Vocabularies = ParseCommaSeparated(VocabulariesText),
            CreatedAtUtc = CreatedAtUtc,
            UpdatedAtUtc = DateTime.UtcNow,
            Metadata = Metadata,
            PreferredLanguage = PreferredLanguage,
            PreferredAsrModelId = PreferredAsrModelId,
            PreferredTextModelId = PreferredTextModelId,
            AiRefinementDisabled = AiRefinementDisabled,
            LowercaseInitialCharacter = LowercaseInitialCharacter,
            IsDefault = IsDefault,
        };
        // When Metadata is non-null, the result shares that dictionary, so the SetMetadataString
        // calls below also change this view model's Metadata.
        ws.Metadata ??= [];
        SetMetadataString(ws, "globalLayer.personalContext", GlobalLayerPersonalContext, "inherit");
        SetMetadataString(ws, "globalLayer.vocabulary", GlobalLayerVocabulary, "inherit");
        return ws;
    }

    /// <summary>
    /// Returns the per-workspace global-layer opt in/out/inherit as the typed sync
    /// payload.
    /// </summary>
    public WorkspaceGlobalLayerOverride GetGlobalLayerOverride() =>
        new(GlobalLayerPersonalContext, GlobalLayerVocabulary);

    /// <summary>
    /// A missing dictionary, a missing key or a null value all yield the default; any other value
    /// is returned through ToString.
    /// </summary>
    private static string GetMetadataString(Workspace ws, string key, string defaultValue) =>
        ws.Metadata?.TryGetValue(key, out var v) == true ? v?.ToString() ?? defaultValue : defaultValue;

    /// <summary>
    /// A value equal to the default removes the key, so for example "inherit" is never stored,
    /// while "off" is written under the key.
    /// </summary>
    private static void SetMetadataString(Workspace ws, string key, string? value, string defaultValue)
    {
        ws.Metadata ??= [];
        if (value == defaultValue)
        {
            ws.Metadata.Remove(key);
        }
        else
        {
            ws.Metadata[key] = value!;
        }
    }

    /// <summary>
    /// Delegates to the chip editor's parser, so tags, vocabulary text and chips all split terms
    /// the same way, and returns a new list on each call.
    /// </summary>
    public static List<string> ParseCommaSeparated(string? text) =>
        WorkspaceVocabularyChipEditor.ParseTerms(text).ToList();
}
