/*
 * View models for the command-mapping settings list: a group view model wraps a
 * CommandMappingGroup and owns an observable collection of item view models, each wrapping a
 * CommandMapping whose action parameters are stored as JSON. Item properties deserialize that JSON
 * on every read to build display text, a copyable value, a secret flag and search fields, and they
 * fall back instead of throwing on bad JSON. The group turns every collection change into a Count
 * notification plus an optional MappingsChanged callback. During a search the group remembers its
 * expansion state: ForceExpandForSearch saves it, and RestoreExpandAfterSearch or
 * ForgetSearchExpandState clears it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Text;
using BrasaVik.Core.ViewModels.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class CommandMappingGroupViewModel : ObservableObject, ISearchableCommandGroup
{
    /// <summary>
    /// Null means no state has been captured; otherwise it holds the IsExpanded value from before
    /// the first forced expand of the current search.
    /// </summary>
    private bool? _expandedBeforeSearch;

    public CommandMappingGroupViewModel(CommandMappingGroup model)
    {
        Model = model;
        // Writing the backing field directly seeds the rename text from the model name without
        // raising a change notification.
        _editName = model.Name;
        // The lambda reads MappingsChanged when it fires rather than when it is created, so a
        // callback set in an object initializer after this constructor still gets invoked.
        Mappings.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Count));
            MappingsChanged?.Invoke();
        };
    }

    public CommandMappingGroup Model { get; }
    public System.Action? MappingsChanged { get; init; }
    /// <summary>
    /// IReadOnlyList&lt;T&gt; is covariant, so the item collection can be exposed directly as a
    /// list of ISearchableCommand.
    /// </summary>
    IReadOnlyList<ISearchableCommand> ISearchableCommandGroup.SearchableMappings => Mappings;

    /// <summary>Expands a collapsed group for the duration of a search, remembering the user's state
    /// so it can be restored when the search clears. Repeated filtering keeps the original remembrance.</summary>
    public void ForceExpandForSearch()
    {
        // The ??= only stores on the first call, so for a collapsed group: false is saved and the
        // group expands; a later call keeps false, and restore collapses it again.
        _expandedBeforeSearch ??= IsExpanded;
        IsExpanded = true;
    }

    /// <summary>Restores the pre-search expansion once a search clears.</summary>
    public void RestoreExpandAfterSearch()
    {
        // When nothing was remembered, IsExpanded is left as it is; the field is cleared either
        // way.
        if (_expandedBeforeSearch is { } wasExpanded)
            IsExpanded = wasExpanded;
        _expandedBeforeSearch = null;
    }

    /// <summary>Drops the remembered pre-search state without restoring it — the user collapsed the
    /// group during the search, so that choice wins.</summary>
    public void ForgetSearchExpandState() => _expandedBeforeSearch = null;

    /// <summary>
    /// Name and IsEnabled read the model on each access and raise no notification themselves, which
    /// is why OnPropertyChanged is exposed publicly below.
    /// </summary>
    public string Name => Model.Name;
    public bool IsEnabled => Model.IsEnabled;
    public int Count => Mappings.Count;

    public ObservableCollection<CommandMappingItemViewModel> Mappings { get; } = new();

    /// <summary>
    /// The toolkit's source generator turns each of these fields into a property that raises
    /// PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isVisibleInSearch = true;
    [ObservableProperty] private string _editName;
    [ObservableProperty] private bool _isRenaming;

    /// <summary>
    /// The new modifier hides the protected base method with a public one, so outside code can
    /// announce changes to model-backed properties such as Name.
    /// </summary>
    public new void OnPropertyChanged(string propertyName) => base.OnPropertyChanged(propertyName);
}

/// <summary>
/// Every display property is computed from Model on each read, so after the model is edited
/// NotifyChanged must be called to refresh bindings.
/// </summary>
public class CommandMappingItemViewModel : INotifyPropertyChanged, ISearchableCommand
{
    private const int ActionPreviewMaxLength = 80;
    private const int ActionTooltipMaxLength = 500;
    private bool _isVisibleInSearch = true;

    public CommandMappingItemViewModel(CommandMapping model) => Model = model;

    public CommandMapping Model { get; }
    public string SpokenPhrase => Model.SpokenPhrase;
    public CommandActionType ActionType => Model.ActionType;
    public bool IsEnabled => Model.IsEnabled;

    /// <summary>
    /// The discard arm gives a generic bullet for any action type not listed.
    /// </summary>
    public string ActionTypeIcon => Model.ActionType switch
    {
        CommandActionType.SendKeys => "⌨",
        CommandActionType.KeyCombo => "⌘",
        CommandActionType.OpenApp => "▶",
        CommandActionType.CloseApp => "✕",
        CommandActionType.ForceCloseApp => "⚡",
        CommandActionType.BringToFront => "↗",
        CommandActionType.SendToBack => "↙",
        CommandActionType.HideApp => "◇",
        CommandActionType.OpenUrl => "🔗",
        CommandActionType.OpenFile => "📁",
        _ => "•"
    };

    public string ActionTypeLabel => Model.ActionType switch
    {
        CommandActionType.SendKeys => "Send Keys",
        CommandActionType.KeyCombo => "Key Combo",
        CommandActionType.OpenApp => "Open App",
        CommandActionType.CloseApp => "Close App",
        CommandActionType.ForceCloseApp => "Force Close",
        CommandActionType.BringToFront => "Bring Front",
        CommandActionType.SendToBack => "Send Back",
        CommandActionType.HideApp => "Hide App",
        CommandActionType.OpenUrl => "Open URL",
        CommandActionType.OpenFile => "Open File",
        _ => "Action"
    };

    /// <summary>
    /// Rebuilt from the JSON on every read, so a binding that reads several derived properties
    /// parses the same parameters several times.
    /// </summary>
    public string ActionSummary => BuildActionSummary();

    /// <summary>Single-line, length-capped form of <see cref="ActionSummary"/> rendered as a
    /// table cell; the full text is still available via <see cref="ActionTooltip"/>.</summary>
    public string ActionPreview => PreviewText.Shorten(ActionSummary, ActionPreviewMaxLength);

    /// <summary>Hover tooltip for a command — a larger cap than <see cref="ActionPreview"/>,
    /// with a hard ceiling on the length of the shown text.</summary>
    public string ActionTooltip => PreviewText.Cap(ActionSummary, ActionTooltipMaxLength);

    public bool IsSecret
    {
        get
        {
            // Only SendKeys parameters carry a secret flag; malformed JSON, or a JSON null that
            // deserializes to null, is treated as not secret.
            if (Model.ActionType != CommandActionType.SendKeys) return false;
            try
            {
                var param = JsonSerializer.Deserialize<SendKeysParams>(Model.ActionParamsJson, ParamsJsonOptions);
                return param?.IsSecret == true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// A secret SendKeys mapping never offers its text for copying, and CanCopyContent is false for
    /// it.
    /// </summary>
    public string? CopyContent => IsSecret ? null : BuildCopyContent();
    public bool CanCopyContent => !string.IsNullOrEmpty(CopyContent);

    /// <summary>
    /// Case-insensitive matching lets "text" and "Text" bind to the same parameter property.
    /// </summary>
    private static readonly JsonSerializerOptions ParamsJsonOptions = new() { PropertyNameCaseInsensitive = true };

    public bool IsVisibleInSearch
    {
        get => _isVisibleInSearch;
        set
        {
            // The equality guard keeps repeated filtering from raising notifications when
            // visibility stays the same.
            if (_isVisibleInSearch == value) return;
            _isVisibleInSearch = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleInSearch)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null property name tells listeners that every property may have changed.
    /// </summary>
    public void NotifyChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    /// <summary>
    /// The summary already masks secret text, so a secret phrase's typed text can't be matched
    /// through ActionSummary.
    /// </summary>
    public CommandSearchFields SearchFields => new(
        SpokenPhrase,
        ActionTypeLabel,
        ActionSummary,
        IsSecret);

    private string BuildActionSummary()
    {
        try
        {
            // Any exception thrown by a format helper, such as a JSON parse error, falls back to
            // showing the raw parameter JSON.
            return Model.ActionType switch
            {
                CommandActionType.SendKeys => FormatSendKeys(),
                CommandActionType.KeyCombo => FormatKeyCombo(),
                CommandActionType.OpenApp => FormatAppAction("Open"),
                CommandActionType.CloseApp => FormatAppAction("Close"),
                CommandActionType.ForceCloseApp => FormatAppAction("Force close"),
                CommandActionType.BringToFront => FormatAppAction("Bring to front"),
                CommandActionType.SendToBack => FormatAppAction("Send to back"),
                CommandActionType.HideApp => FormatAppAction("Hide"),
                CommandActionType.OpenUrl => FormatOpenUrl(),
                CommandActionType.OpenFile => FormatOpenFile(),
                _ => Model.ActionParamsJson
            };
        }
        catch
        {
            return Model.ActionParamsJson;
        }
    }

    private string? BuildCopyContent()
    {
        try
        {
            // On an exception or a missing value the result is null, which makes CanCopyContent
            // false.
            return Model.ActionType switch
            {
                CommandActionType.SendKeys => JsonSerializer.Deserialize<SendKeysParams>(Model.ActionParamsJson, ParamsJsonOptions)?.Text,
                CommandActionType.KeyCombo => FormatKeyCombo(),
                CommandActionType.OpenUrl => JsonSerializer.Deserialize<OpenUrlParams>(Model.ActionParamsJson, ParamsJsonOptions)?.Url,
                CommandActionType.OpenFile => JsonSerializer.Deserialize<OpenFileParams>(Model.ActionParamsJson, ParamsJsonOptions)?.FilePath,
                CommandActionType.OpenApp or CommandActionType.CloseApp or CommandActionType.ForceCloseApp
                    or CommandActionType.BringToFront or CommandActionType.SendToBack or CommandActionType.HideApp
                    => BuildAppCopyContent(),
                _ => null
            };
        }
        catch { return null; }
    }

    private string? BuildAppCopyContent()
    {
        // All six app action types are read with CloseAppParams.
        var param = JsonSerializer.Deserialize<CloseAppParams>(Model.ActionParamsJson, ParamsJsonOptions);
        if (param == null || param.UseFocusedApp) return null;
        // The display name wins unless it is empty; for example, an empty display name and the
        // identifier "myapp" copy as "myapp".
        return !string.IsNullOrEmpty(param.AppDisplayName) ? param.AppDisplayName : param.AppIdentifier;
    }

    private string FormatSendKeys()
    {
        var param = JsonSerializer.Deserialize<SendKeysParams>(Model.ActionParamsJson, ParamsJsonOptions);
        if (param is null) return "Send keys";
        var suffix = param.SendEnterAfter ? " + Enter" : "";
        // For example, Text "hi" with SendEnterAfter set gives "hi" in quotes followed by " +
        // Enter"; a secret shows fixed dots instead of the text.
        return param.IsSecret ? $"\"••••••••\"{suffix}" : $"\"{param.Text}\"{suffix}";
    }

    private string FormatKeyCombo()
    {
        var param = JsonSerializer.Deserialize<KeyComboParams>(Model.ActionParamsJson, ParamsJsonOptions);
        if (param is null) return "Key combo";
        // Modifiers come first and the key last, so Ctrl and Shift with key S give "Ctrl+Shift+S";
        // if Modifiers is null, the list constructor throws and the summary falls back to the raw
        // JSON.
        var parts = new List<string>(param.Modifiers) { param.Key };
        return string.Join("+", parts);
    }

    private string FormatAppAction(string verb)
    {
        var param = JsonSerializer.Deserialize<CloseAppParams>(Model.ActionParamsJson, ParamsJsonOptions);
        if (param is null) return verb;
        // The focused-app flag takes precedence over any identifier or display name.
        if (param.UseFocusedApp) return $"{verb} focused app";

        var name = string.IsNullOrEmpty(param.AppDisplayName)
            ? param.AppIdentifier
            : param.AppDisplayName;

        // Identifier is a sentinel ("auto" or the legacy "{app}") rather than a real
        // process name — display as "the app you name".
        if (IsNamedAppSentinel(name)) return $"{verb} the app you name";
        // For example, the verb "Close" with the name "Mail" gives "Close Mail".
        return $"{verb} {name}";
    }

    /// <summary>Whether the targeted app is the "name comes from the utterance" sentinel
    /// ("auto" or the legacy "{app}") rather than a concrete process name.</summary>
    private static bool IsNamedAppSentinel(string? name)
        => string.IsNullOrWhiteSpace(name) || name == "auto" || name == "{app}";

    // Whether this action is an app action that targets the contextually-named app.
    public bool TargetsNamedApp
    {
        // This applies the same name-resolution steps as FormatAppAction, so a change to one
        // should be made in the other as well.
        get
        {
            var t = Model.ActionType;
            // Non-app actions can't target a named app.
            if (t is not (CommandActionType.OpenApp or CommandActionType.CloseApp or CommandActionType.ForceCloseApp
                or CommandActionType.BringToFront or CommandActionType.SendToBack or CommandActionType.HideApp))
                return false;
            try
            {
                var param = JsonSerializer.Deserialize<CloseAppParams>(Model.ActionParamsJson, ParamsJsonOptions);
                if (param is null || param.UseFocusedApp) return false;
                var name = string.IsNullOrEmpty(param.AppDisplayName) ? param.AppIdentifier : param.AppDisplayName;
                return IsNamedAppSentinel(name);
            }
            catch { return false; }
        }
    }

    private string FormatOpenUrl()
    {
        var param = JsonSerializer.Deserialize<OpenUrlParams>(Model.ActionParamsJson, ParamsJsonOptions);
        // A null parameter object gives the generic "Open URL" label; a present one shows its Url
        // even if that is empty.
        return param is not null ? $"Open {param.Url}" : "Open URL";
    }

    private string FormatOpenFile()
    {
        var param = JsonSerializer.Deserialize<OpenFileParams>(Model.ActionParamsJson, ParamsJsonOptions);
        return param is not null ? $"Open {param.FilePath}" : "Open file";
    }
}

/// <summary>
/// Because ToString returns DisplayName, controls that render items by ToString show both icon and
/// label, for example "▶ Open App".
/// </summary>
public record ActionTypeDisplayItem(CommandActionType Value, string Icon, string Label)
{
    public string DisplayName => $"{Icon} {Label}";
    public override string ToString() => DisplayName;
}

/// <summary>
/// A value-equal pair of a piece of phrase text and a flag marking whether that piece is a
/// parameter.
/// </summary>
public record PhraseSegment(string Text, bool IsParam);
