using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.ViewModels;
using Serilog;

namespace BrasaVik.UI.Controls.AppPicker;

public partial class AppPickerViewModel : ObservableObject
{
    private readonly IInstalledAppService _appService;
    private List<AppItemViewModel> _allApps = [];
    
    [ObservableProperty]
    private bool _isAutoDetect;
    
    [ObservableProperty]
    private bool _isLoading;
    
    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _showAutoDetectToggle = true;

    [ObservableProperty]
    private bool _showManualEntry = true;
    
    [ObservableProperty]
    private bool _useInternalScroll = true;

    [ObservableProperty]
    private bool _isLoadingMore;

    [ObservableProperty]
    private bool _showMoreAppsButton = true;

    [ObservableProperty]
    private string? _selectedAppIdentifier;
    
    [ObservableProperty]
    private string? _selectedAppDisplayName;

    [ObservableProperty]
    private bool _singleSelectMode;

    [ObservableProperty]
    private int _selectedCount;

    public ObservableCollection<AppItemViewModel> FilteredApps { get; } = [];

    // Tracks the currently selected apps so multiple selection and state survive
    // filtering (re-building <see cref="FilteredApps"/> on every search keystroke).
    public ObservableCollection<AppItemViewModel> SelectedApps { get; } = [];

    // App names we want highlighted once their install row appears in the picker.
    // Populated from host-supplied selection before the catalog finishes loading.
    private HashSet<string> _pendingSelectedNames = new(StringComparer.OrdinalIgnoreCase);

    // Whether the one-time selected-but-not-in-catalog resolution has run; guards
    // against re-running it on a refresh (e.g. LoadMoreApps).
    private bool _pendingResolved;

    private readonly HashSet<string> _pinnedIdentifiers = new(StringComparer.OrdinalIgnoreCase);

    // Set when an external/specialized load (e.g. LoadRunningThenInstalledAsync)
    // has started. Once true, the generic LoadAppsAsync no-ops so that
    // lazy UI events (empty-text-changed on picker open) cannot overwrite
    // the specialized list with a full process scan.
    private bool _externalLoadStarted;

    private bool _hasLoaded;
    public bool ShowEmptyState => _hasLoaded && !IsLoading && !IsLoadingMore && FilteredApps.Count == 0;

    // Fires when selected app names from host data don't exist in the loaded app catalog.
    // The consumer should convert these to manual tags.
    public Action<IReadOnlyList<string>>? UnmatchedPendingTagsResolved { get; set; }

    // Shared app list and icon cache (TTL-based to pick up new installs on upgrade)
    private static List<AppItemViewModel>? _cachedAppViewModels;
    private static DateTime _appsCachedAt;
    private static IInstalledAppService? _cachedAppService;
    /// <summary>
    /// This dictionary is static and shared by all pickers and threads, so every access goes
    /// through lock (IconCache).
    /// </summary>
    private static readonly Dictionary<string, (byte[]? Data, DateTime CachedAt)> IconCache = new();
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);

    // Cap on simultaneous platform icon-extraction calls.
    internal static readonly SemaphoreSlim IconLoadSemaphore = new(10, 10);

    public AppPickerViewModel(IInstalledAppService appService)
    {
        _appService = appService;
    }

    [RelayCommand]
    public async Task LoadAppsAsync()
    {
        // Once a specialized load has run, this method does nothing. Otherwise an empty-text or
        // open event would replace the running-first list with the installed catalog.
        if (_externalLoadStarted) return;
        if (IsLoading) return;

        // Use shared cache if available and fresh
        if (_cachedAppViewModels is not null
            && DateTime.UtcNow - _appsCachedAt < CacheTtl)
        {
            // This is the same list object as the static cache, not a copy. LoadMoreAppsAsync
            // later adds to it and sorts it in place, and those changes also affect the cache.
            _allApps = _cachedAppViewModels;
            // The cached list is shared across instances, so selection flags left by a previous
            // picker are cleared before this picker uses it.
            foreach (var item in _allApps) item.IsSelected = false;
            ApplyFilter();
            return;
        }

        IsLoading = true;

        try
        {
            // Fast enumeration so the list appears quickly.
            // The slower full enumeration is left to the Load More path.
            var installedApps = await _appService.GetInstalledAppsQuickAsync();
            // Identifier falls back to Name when the platform gives no bundle id or process name.
            // Two apps without ids but with the same name therefore share one identifier.
            _allApps = installedApps.Select(a => new AppItemViewModel
            {
                Name = a.Name,
                Identifier = a.BundleIdOrProcessName ?? a.Name,
                AppService = _appService
            }).ToList();

            // Cache in shared list
            _cachedAppViewModels = _allApps;
            _appsCachedAt = DateTime.UtcNow;
            _cachedAppService = _appService;

            ApplyFilter();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadMoreAppsAsync()
    {
        IsLoadingMore = true;

        try
        {
            // Full (possibly slower) app-service enumeration; find apps not already loaded.
            var extendedApps = await _appService.GetInstalledAppsAsync();
            var existingIds = _allApps.Select(a => a.Identifier).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var a in extendedApps)
            {
                var identifier = a.BundleIdOrProcessName ?? a.Name;
                // Identifiers are compared case-insensitively, so "App" and "app" count as one
                // entry and only the first one seen is kept.
                if (!existingIds.Contains(identifier))
                {
                    _allApps.Add(new AppItemViewModel
                    {
                        Name = a.Name,
                        Identifier = identifier,
                        AppService = _appService
                    });
                }
            }

            // Re-sort by name
            _allApps.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            // Update shared cache with full app list
            _cachedAppViewModels = _allApps;
            _appsCachedAt = DateTime.UtcNow;

            ApplyFilter();
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    // Replaces the pending-selection set. Host data may be set before or after the
    // app list loads, so this is idempotent and the tag-to-app matching runs in
    // ApplyFilter (which is also re-run when the list/selection changes).
    public void SetPendingSelection(IEnumerable<string> names)
    {
        _pendingSelectedNames = new(names, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads only the currently-running desktop apps, for the host-data picker.
    /// </summary>
    public async Task LoadRunningAppsAsync()
    {
        // This is set even when the call then returns because IsLoading is true. After that,
        // LoadAppsAsync and LoadRunningThenInstalledAsync stay disabled for the life of this
        // instance.
        _externalLoadStarted = true;
        if (IsLoading) return;

        IsLoading = true;
        try
        {
            var running = await _appService.GetRunningAppsAsync();
            _allApps = running.Select(ToAppVm).ToList();
            _allApps.Sort(CompareByName);
            ApplyFilter();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AppPicker: running-app enumeration failed");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Starts the picker with running apps first, then progressively adds
    /// installed apps that are not already running. This is the lazy
    /// counterpart to <see cref="LoadRunningAppsAsync"/> and
    /// <see cref="LoadAppsAsync"/>: it prevents the full-scan path from
    /// overwriting the running list while still presenting running apps first.
    /// </summary>
    public async Task LoadRunningThenInstalledAsync()
    {
        if (_externalLoadStarted) return;
        // The flag is set before the first await. A second call, or a LoadAppsAsync triggered
        // while this one is still running, therefore returns immediately instead of starting
        // another scan.
        _externalLoadStarted = true;

        // Show the loading indicator while installed apps are discovered.
        IsLoadingMore = true;

        var runningNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Running apps first (fast).
            try
            {
                var running = await _appService.GetRunningAppsAsync();
                _allApps = running.Select(ToAppVm).ToList();
                foreach (var a in _allApps)
                    runningNames.Add(a.Name);
                _allApps.Sort(CompareByName);
                ApplyFilter();
            }
            catch
            {
                // If the running-app scan fails, the list starts empty and installed apps still
                // get added below.
                _allApps = [];
            }

            // Installed apps: reuse the shared cache when fresh, otherwise run the
            // quick enumeration followed by the full one and cache the result.
            List<AppItemViewModel> installed;
            if (_cachedAppViewModels is not null
                && DateTime.UtcNow - _appsCachedAt < CacheTtl)
            {
                installed = _cachedAppViewModels;
            }
            else
            {
                installed = new List<AppItemViewModel>();
                var installedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Quick results go in first so their entries win when the full enumeration returns
                // the same identifier.
                var quickApps = await _appService.GetInstalledAppsQuickAsync();
                AddInstalledApps(quickApps, installed, installedIds);

                var fullApps = await _appService.GetInstalledAppsAsync();
                AddInstalledApps(fullApps, installed, installedIds);

                installed.Sort(CompareByName);
                _cachedAppViewModels = installed;
                _appsCachedAt = DateTime.UtcNow;
                _cachedAppService = _appService;
            }

            // Add any installed app that wasn't already in the running list.
            foreach (var item in installed)
            {
                // Running apps are matched against installed ones by Name, not Identifier. An
                // installed app whose name equals a running one is skipped, even if its bundle id
                // differs.
                if (!runningNames.Contains(item.Name))
                {
                    // Cached items are shared across every picker instance. Their selection flag
                    // may still be set from another picker, so it is reset before the item is
                    // reused here.
                    item.IsSelected = false;
                    _allApps.Add(item);
                }
            }
            ApplyFilter();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AppPicker: installed-app discovery failed; running apps remain available");
        }
        finally
        {
            IsLoadingMore = false;
        }

        // This runs after the finally block, so it uses whatever catalog was loaded even if
        // installed-app discovery failed. In that case only running apps count as matches, and
        // names missing from them are reported once as unmatched.
        ResolveUnmatchedPending();
    }


    /// <summary>
    /// Returns the selected app names that are not present in the loaded app catalog.
    /// Lets a consumer convert them to manual tags instead of silently dropping them.
    /// </summary>
    public IReadOnlyList<string> GetUnresolvedPendingSelectedNames()
    {
        // Returns an empty list once resolution has run or when nothing is pending. Because
        // ApplyFilter removes names as they match, whatever remains here is unmatched.
        if (_pendingResolved || _pendingSelectedNames.Count == 0)
            return Array.Empty<string>();

        var appNames = _allApps.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _pendingSelectedNames.Where(n => !appNames.Contains(n)).ToList();
    }

    private AppItemViewModel ToAppVm(AppInfo a) => new()
    {
        Name = a.Name,
        Identifier = a.BundleIdOrProcessName ?? a.Name,
        IconData = a.IconData,
        AppService = _appService
    };

    private static int CompareByName(AppItemViewModel a, AppItemViewModel b) =>
        string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

    // If selected names don't exist in the loaded app catalog, emit them so the
    // consumer can convert them to manual tags. Runs at most once.
    private void ResolveUnmatchedPending()
    {
        if (_pendingResolved || _pendingSelectedNames.Count == 0) return;
        // The flag is set before the callback is invoked, so a consumer that triggers another load
        // from inside the callback cannot cause a second report.
        _pendingResolved = true;

        var appNames = _allApps.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unmatched = _pendingSelectedNames.Where(n => !appNames.Contains(n)).ToList();

        if (unmatched.Count > 0)
            UnmatchedPendingTagsResolved?.Invoke(unmatched);
    }

    public void SelectApp(AppItemViewModel item)
    {
        IsAutoDetect = false;
        
        // Find existing selected entry (by identifier, not reference)
        var existing = SelectedApps.FirstOrDefault(a => a.Identifier == item.Identifier);

        if (existing is not null)
        {
            item.IsSelected = false;
            existing.IsSelected = false;
            SelectedApps.Remove(existing);
            // Removing the name stops a later ApplyFilter from re-selecting an app the user has
            // just deselected.
            _pendingSelectedNames.Remove(item.Name);
        }
        else
        {
            if (SingleSelectMode)
            {
                foreach (var a in SelectedApps) a.IsSelected = false;
                SelectedApps.Clear();
            }

            item.IsSelected = true;
            SelectedApps.Add(item);
        }
        
        SelectedCount = SelectedApps.Count;

        if (SelectedApps.Count > 0)
        {
            // With several selections, the single-value properties report the most recently added
            // app.
            SelectedAppIdentifier = SelectedApps[^1].Identifier;
            SelectedAppDisplayName = SelectedApps[^1].Name;
        }
        else
        {
            SelectedAppIdentifier = null;
            SelectedAppDisplayName = null;
        }
    }

    public void ClearSelection()
    {
        foreach (var item in FilteredApps)
            item.IsSelected = false;
        SelectedApps.Clear();
        SelectedCount = 0;
        SelectedAppIdentifier = null;
        SelectedAppDisplayName = null;
    }

    /// <summary>
    /// Clears selections, search text, and top pins. Call when reopening the
    /// picker after an external clear (e.g. host-data destination value changed while hidden).
    /// </summary>
    public void Reset()
    {
        _pinnedIdentifiers.Clear();
        SearchText = "";
        ClearSelection();
        // Skipped before the first load so the empty state does not appear before any list has
        // been shown.
        if (_hasLoaded) ApplyFilter();
    }

    /// <summary>
    /// Pins the app to the top of the picker list so an existing tag stays
    /// visible even when the list is long or filtered.
    /// </summary>
    public void PinToTop(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return;
        // The list is re-filtered only when the pin is new and a list has already been shown.
        // Before the first load, the pin is stored and applied by the first ApplyFilter.
        if (_pinnedIdentifiers.Add(identifier) && _hasLoaded)
            ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Now that the catalog exists, match any remaining pending names against
        // it so folder/group selections highlight their app rows.
        if (_pendingSelectedNames.Count > 0)
        {
            var matched = new List<string>();
            foreach (var app in _allApps)
            {
                if (!_pendingSelectedNames.Contains(app.Name)) continue;
                if (!SelectedApps.Any(a => a.Identifier == app.Identifier))
                {
                    app.IsSelected = true;
                    SelectedApps.Add(app);
                }
                // Matched pending names are also pinned, so a selection that came from host data
                // stays at the top of the list even after the search text changes or is cleared.
                _pinnedIdentifiers.Add(app.Identifier);
                matched.Add(app.Name);
            }
            // Matched names are removed only after the loop, because removing them inside the loop
            // would modify the set while it is still being checked. Names left in the set are the
            // ones still waiting for their app row.
            foreach (var name in matched)
                _pendingSelectedNames.Remove(name);
            SelectedCount = SelectedApps.Count;
        }

        FilteredApps.Clear();
        var query = SearchText.Trim();
        // Search narrows the list; an empty query reuses the cached full list.
        var base_ = string.IsNullOrEmpty(query)
            ? _allApps
            : _allApps.Where(a => a.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        // Mark rows selected by identifier so selections persist across searches.
        var selectedIds = SelectedApps.Select(a => a.Identifier).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var item in AppPickerOrdering.PinnedFirst(base_, _pinnedIdentifiers, a => a.Identifier))
        {
            // Every shown row's flag is rewritten from SelectedApps. A stale flag on a shared
            // cached item is therefore corrected whenever that item is displayed.
            item.IsSelected = selectedIds.Contains(item.Identifier);
            FilteredApps.Add(item);
        }

        // ShowEmptyState only becomes true after at least one filter pass. This stops the empty
        // message from flashing before the first load finishes.
        _hasLoaded = true;
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    partial void OnIsAutoDetectChanged(bool value)
    {
        if (value)
        {
            // "auto" marks automatic detection in place of a real identifier. Turning the toggle
            // off does not clear it; SelectApp overwrites it on the next selection.
            SelectedAppIdentifier = "auto";
            SelectedAppDisplayName = "";
        }
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnIsLoadingMoreChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));

    // Thread-safe access to the shared icon cache
    internal static byte[]? GetCachedIcon(string identifier)
    {
        lock (IconCache)
        {
            // Entries older than the TTL read as missing but are not removed; the next CacheIcon
            // call for that identifier overwrites them. A stored null counts as a cached "no icon"
            // result, so callers cannot tell it apart from a miss.
            return IconCache.TryGetValue(identifier, out var entry)
                && DateTime.UtcNow - entry.CachedAt < CacheTtl
                    ? entry.Data
                    : null;
        }
    }

    internal static void CacheIcon(string identifier, byte[]? data)
    {
        lock (IconCache)
        {
            IconCache[identifier] = (data, DateTime.UtcNow);
        }
    }

    private void AddInstalledApps(IReadOnlyList<AppInfo> apps, List<AppItemViewModel> installed, HashSet<string> installedIds)
    {
        foreach (var a in apps)
        {
            var identifier = a.BundleIdOrProcessName ?? a.Name;
            // HashSet.Add returns false for an identifier already added by the quick enumeration.
            // That keeps the quick entry, with its icon data, and drops the duplicate from the
            // full enumeration.
            if (installedIds.Add(identifier))
            {
                installed.Add(new AppItemViewModel
                {
                    Name = a.Name,
                    Identifier = identifier,
                    IconData = a.IconData,
                    AppService = _appService
                });
            }
        }
    }
}
