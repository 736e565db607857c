/*
 * Drives a three-step workspace creation wizard: step 0 picks a purpose preset, step 1 picks a
 * domain preset, and step 2 collects activation tags in three separate collections. CurrentStep is
 * the single piece of navigation state, and every step flag is derived from it. The selection
 * commands mark one option item as chosen and move forward. Tag edits in any collection re-raise
 * the merged tag properties. Create hands the resolved presets and the merged, case-insensitively
 * distinct tags to CloseRequested; SwitchToCustom sends an empty result flagged as custom instead,
 * and Cancel raises CancelRequested with no result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Workspaces;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class WorkspaceWizardViewModel : ObservableObject
{
    /// <summary>
    /// One static client is shared by all wizard instances; the 5-second timeout bounds the title
    /// fetch, and a timeout throws into the catch fallback like any other failure.
    /// </summary>
    private static readonly System.Net.Http.HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };
    private readonly ILocalizationService _loc;

    /// <summary>
    /// Step index kept within 0..2 because every increment is guarded by "&lt; 2" and the only
    /// decrement by "&gt; 0".
    /// </summary>
    [ObservableProperty]
    private int _currentStep;

    [ObservableProperty]
    private WizardOptionItem? _selectedPurposeItem;

    [ObservableProperty]
    private WizardOptionItem? _selectedDomainItem;

    [ObservableProperty]
    private bool _isPinned;

    [ObservableProperty]
    private string _manualAppName = string.Empty;

    [ObservableProperty]
    private string _websiteUrl = string.Empty;

    [ObservableProperty]
    private string? _fetchedWebsiteTitle;

    [ObservableProperty]
    private string _websiteTagText = string.Empty;

    [ObservableProperty]
    private bool _isFetchingTitle;

    /// <summary>True when step = Purpose选择ing phase.</summary>
    public bool IsPurposeStep => CurrentStep == 0;

    /// <summary>True when step = Domain选择ing phase.</summary>
    public bool IsDomainStep => CurrentStep == 1;

    /// <summary>True when step = Activation配置ing phase.</summary>
    public bool IsActivationStep => CurrentStep == 2;

    /// <summary>True when a back navigation is allowed.</summary>
    public bool CanGoBack => CurrentStep > 0;

    /// <summary>True when we are on the last step and 创建 can be executed.</summary>
    public bool IsLastStep => CurrentStep == 2;

    /// <summary>Localized Purpose preset options.</summary>
    public IReadOnlyList<WizardOptionItem> PurposeOptions { get; }

    /// <summary>The currently 选择ed Purpose preset, or null.</summary>
    public WorkspacePurposePreset? SelectedPurpose
    {
        get
        {
            if (SelectedPurposeItem is null) return null;
            // Computed on every read by matching the item's key against the preset library;
            // returns null when nothing is selected or no preset has that key.
            return WorkspacePurposePresetLibrary.All.FirstOrDefault(p => p.Key == SelectedPurposeItem.Key);
        }
    }

    /// <summary>Localized Domain preset options.</summary>
    public IReadOnlyList<WizardOptionItem> DomainOptions { get; }

    /// <summary>The currently 选择ed Domain preset, or null.</summary>
    public WorkspaceDomainPreset? SelectedDomain
    {
        get
        {
            if (SelectedDomainItem is null) return null;
            // Same key lookup as SelectedPurpose, against the domain library.
            return WorkspaceDomainPresetLibrary.All.FirstOrDefault(d => d.Key == SelectedDomainItem.Key);
        }
    }

    /// <summary>Tags 选择ed for Activation（应用 + Manual应用 + 网站）.</summary>
    public ObservableCollection<string> AppTags { get; } = new();

    /// <summary>Manually added 应用 names.</summary>
    public ObservableCollection<string> ManualAppTags { get; } = new();

    /// <summary>网站 / URL tags.</summary>
    public ObservableCollection<string> WebsiteTags { get; } = new();

    /// <summary>Combined tag list (应用 + Manual + 网站).</summary>
    public IReadOnlyList<string> AllSelectedTags => AppTags
        .Concat(ManualAppTags)
        .Concat(WebsiteTags)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>True when at least one tag has been added via this wizard.</summary>
    public bool HasSelectedTags => AppTags.Count > 0 || ManualAppTags.Count > 0 || WebsiteTags.Count > 0;

    /// <summary>Fired when the wizard requests to close with a 创建 action.</summary>
    public event Action<WorkspaceWizardResult>? CloseRequested;

    /// <summary>Fired when the user clicks Cancel/X on any step.</summary>
    public event Action? CancelRequested;

    /// <summary>
    /// Option lists are built once here from the preset libraries; a purpose description is looked
    /// up under its display-name key plus ".description", while domain options get no description.
    /// </summary>
    public WorkspaceWizardViewModel(ILocalizationService loc)
    {
        _loc = loc;

        PurposeOptions = WorkspacePurposePresetLibrary.All
            .Select(p => new WizardOptionItem
            {
                Key = p.Key,
                DisplayName = loc.GetString(p.DisplayNameKey),
                Description = loc.GetString(p.DisplayNameKey + ".description")
            })
            .ToList();

        DomainOptions = WorkspaceDomainPresetLibrary.All
            .Select(d => new WizardOptionItem
            {
                Key = d.Key,
                DisplayName = loc.GetString(d.DisplayNameKey)
            })
            .ToList();

        // AllSelectedTags and HasSelectedTags are computed properties, so these handlers are what
        // makes bindings refresh when any tag collection changes.
        AppTags.CollectionChanged += OnTagCollectionChanged;
        ManualAppTags.CollectionChanged += OnTagCollectionChanged;
        WebsiteTags.CollectionChanged += OnTagCollectionChanged;
    }

    private void OnTagCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(AllSelectedTags));
        OnPropertyChanged(nameof(HasSelectedTags));
    }

    /// <summary>
    /// The toolkit calls this hook after CurrentStep changes, which is the only place the derived
    /// step flags announce their new values.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsPurposeStep));
        OnPropertyChanged(nameof(IsDomainStep));
        OnPropertyChanged(nameof(IsActivationStep));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(IsLastStep));
    }

    [RelayCommand]
    private void SelectPurpose(WizardOptionItem item)
    {
        // Clearing the previous item keeps at most one purpose option marked; re-selecting the
        // same item sets it false and then true again.
        if (SelectedPurposeItem is not null)
            SelectedPurposeItem.IsSelected = false;

        item.IsSelected = true;
        SelectedPurposeItem = item;

        // Choosing a purpose on step 0 moves to step 1 automatically; the guard stops the step
        // from passing 2.
        if (CurrentStep < 2)
            CurrentStep++;
    }

    [RelayCommand]
    private void SelectDomain(WizardOptionItem item)
    {
        if (SelectedDomainItem is not null)
            SelectedDomainItem.IsSelected = false;

        item.IsSelected = true;
        SelectedDomainItem = item;

        if (CurrentStep < 2)
            CurrentStep++;
    }

    [RelayCommand]
    private void NextStep()
    {
        if (CurrentStep < 2)
            CurrentStep++;
    }

    [RelayCommand]
    private void SkipStep()
    {
        // Skipping discards any choice already made on the current step, so a purpose picked
        // earlier and then skipped ends up as null in the result; on step 2 nothing changes.
        if (CurrentStep == 0 && SelectedPurposeItem is not null)
        {
            SelectedPurposeItem.IsSelected = false;
            SelectedPurposeItem = null;
        }
        else if (CurrentStep == 1 && SelectedDomainItem is not null)
        {
            SelectedDomainItem.IsSelected = false;
            SelectedDomainItem = null;
        }

        if (CurrentStep < 2)
            CurrentStep++;
    }

    [RelayCommand]
    private void GoBack()
    {
        if (CurrentStep > 0)
            CurrentStep--;
    }

    [RelayCommand]
    private void AddManualApp()
    {
        // Input is trimmed, so " Code " is stored as "Code", and a later "code" is ignored as a
        // case-insensitive duplicate; the text box is cleared either way.
        var name = ManualAppName?.Trim();
        if (string.IsNullOrEmpty(name)) return;

        if (!ManualAppTags.Contains(name, StringComparer.OrdinalIgnoreCase))
            ManualAppTags.Add(name);

        ManualAppName = string.Empty;
    }

    [RelayCommand]
    private void RemoveTag(string tag)
    {
        // AppTags is searched case-insensitively and loses only its first match, while the two
        // Remove calls below use default string equality, which is ordinal and case-sensitive.
        var inApps = AppTags.FirstOrDefault(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        if (inApps is not null)
            AppTags.Remove(inApps);

        ManualAppTags.Remove(tag);
        WebsiteTags.Remove(tag);
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task FetchWebsiteTitleAsync()
    {
        var url = WebsiteUrl?.Trim();
        if (string.IsNullOrEmpty(url)) return;

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        IsFetchingTitle = true;
        FetchedWebsiteTitle = null;

        try
        {
            // Reading headers first lets the body be streamed, and the loop below stops after at
            // most 16384 bytes, so only a title within the first 16 KB is found.
            using var response = await SharedHttpClient.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync();
            var buffer = new byte[16384];
            var totalRead = 0;
            int bytesRead;
            while (totalRead < buffer.Length && (bytesRead = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead))) > 0)
            {
                totalRead += bytesRead;
            }

            // The bytes are decoded as UTF-8 whatever charset the page declares.
            var html = System.Text.Encoding.UTF8.GetString(buffer, 0, totalRead);
            // Non-greedy and Singleline, so the first title element matches even when it spans
            // several lines.
            var match = System.Text.RegularExpressions.Regex.Match(html, @"<title[^>]*>(.*?)</title>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            if (match.Success)
            {
                // Entities are decoded, so "A &amp; B" becomes "A & B", and the title is copied
                // into the editable tag text.
                FetchedWebsiteTitle = System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim());
                WebsiteTagText = FetchedWebsiteTitle;
            }
            else
            {
                var uri = new Uri(url);
                var domain = uri.Host;
                FetchedWebsiteTitle = null;
                WebsiteTagText = domain;
            }
        }
        catch
        {
            // A network error, a non-success status or a timeout lands here; the host is still
            // offered, and if the string cannot even be parsed as a Uri the raw URL becomes the
            // tag text.
            FetchedWebsiteTitle = null;
            try
            {
                var uri = new Uri(url);
                WebsiteTagText = uri.Host;
            }
            catch
            {
                WebsiteTagText = url;
            }
        }
        finally
        {
            // Runs on every path, so the busy flag cannot stay set after a failed fetch.
            IsFetchingTitle = false;
        }
    }

    [RelayCommand]
    private void AddWebsiteTag()
    {
        // The tag comes from the editable tag text, not from the URL, and once it is added all
        // three website inputs are reset.
        var tag = WebsiteTagText?.Trim();
        if (string.IsNullOrEmpty(tag)) return;

        if (!WebsiteTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            WebsiteTags.Add(tag);

        WebsiteTagText = string.Empty;
        WebsiteUrl = string.Empty;
        FetchedWebsiteTitle = null;
    }

    /// <summary>
    /// Pre-selects Manual应用 tags so that the Activation步骤 already shows the detected
    /// runtime 上下文 as candidate buttons。
    /// </summary>
    /// <param name="tags">累积的 detected 标签。</param>
    public void PreSelectTags(IReadOnlyList<string> tags)
    {
        // Detected tags go into ManualAppTags, and repeats are skipped case-insensitively,
        // including repeats within the incoming list itself.
        foreach (var tag in tags)
        {
            if (!ManualAppTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                ManualAppTags.Add(tag);
        }
    }

    /// <summary>Releases event subscriptions to avoid memory leaks.</summary>
    public void Cleanup()
    {
        // Unsubscribing before the Clear calls means clearing raises no further tag notifications
        // from this view model.
        AppTags.CollectionChanged -= OnTagCollectionChanged;
        ManualAppTags.CollectionChanged -= OnTagCollectionChanged;
        WebsiteTags.CollectionChanged -= OnTagCollectionChanged;
        AppTags.Clear();
        ManualAppTags.Clear();
        WebsiteTags.Clear();
    }

    [RelayCommand]
    private void Create()
    {
        // Purpose and domain are null when skipped, and AllSelectedTags builds a new list on each
        // read, so the result holds its own copy of the tags.
        CloseRequested?.Invoke(new WorkspaceWizardResult(
            SelectedPurpose,
            SelectedDomain,
            IsPinned,
            AllSelectedTags,
            IsCustom: false));
    }

    [RelayCommand]
    private void SwitchToCustom()
    {
        // The result is returned via CloseRequested with a special flag.
        CloseRequested?.Invoke(new WorkspaceWizardResult(
            Purpose: null,
            Domain: null,
            IsPinned: false,
            Tags: Array.Empty<string>(),
            IsCustom: true));
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only raises the event; the selections and tags stay as they are.
        CancelRequested?.Invoke();
    }
}
