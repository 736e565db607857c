using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.UI.Controls.AppPicker;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Lightweight app entry from the suggested popular apps list.
/// </summary>
public class SuggestedAppViewModel
{
    public string Name { get; init; } = "";
    public string Identifier { get; init; } = "";
}

/// <summary>
/// ViewModel for an editable favorite app item.
/// </summary>
public partial class FavoriteItemViewModel : ObservableObject
{
    private readonly AppFavorite _model;
    private readonly IInstalledAppService? _appService;
    private bool _iconLoaded;

    public string Id => _model.Id;
    public string AppIdentifier => _model.AppIdentifier;
    public string DisplayName => _model.DisplayName;

    [ObservableProperty]
    private string _aliasesText;

    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private bool _isEditingAlias;

    [ObservableProperty]
    private Bitmap? _icon;

    public bool HasAliases => !string.IsNullOrWhiteSpace(AliasesText);

    partial void OnAliasesTextChanged(string value)
    {
        // This partial method runs only when the generated setter sees a new value, and the
        // constructor sets the field directly, so a freshly built item starts clean.
        IsDirty = true;
        OnPropertyChanged(nameof(HasAliases));
    }

    [RelayCommand]
    public void ToggleEditAlias()
    {
        IsEditingAlias = true;
    }

    public FavoriteItemViewModel(AppFavorite model, IInstalledAppService? appService = null)
    {
        _model = model;
        _appService = appService;
        _aliasesText = string.Join(", ", model.Aliases);
        // A favourite that already has aliases opens in edit mode; with none it shows the
        // collapsed state until ToggleEditAlias is called.
        _isEditingAlias = model.Aliases.Count > 0;

        // Try to load icon from stored bytes
        if (model.IconData != null)
        {
            SetBitmapFromBytes(model.IconData);
            _iconLoaded = true;
        }
    }

    /// <summary>
    /// Loads the icon from cache or system if not already loaded.
    /// </summary>
    public async Task LoadIconAsync()
    {
        if (_iconLoaded || _appService == null)
            return;
        // Set before any await so a second call made while the first is still loading returns at
        // once; a failed or missing icon is therefore never retried for this item.
        _iconLoaded = true;

        // Check shared icon cache first
        var cached = AppPickerViewModel.GetCachedIcon(AppIdentifier);
        if (cached != null)
        {
            SetBitmapFromBytes(cached);
            return;
        }

        // Only after the unlocked cache miss does the load take the shared semaphore, so a cached
        // icon never waits behind other loads. The release in finally keeps one failed fetch from
        // starving every later load.
        await AppPickerViewModel.IconLoadSemaphore.WaitAsync();
        try
        {
            // Re-check cache after acquiring semaphore
            cached = AppPickerViewModel.GetCachedIcon(AppIdentifier);
            if (cached != null)
            {
                SetBitmapFromBytes(cached);
                return;
            }

            var iconData = await _appService.GetAppIconAsync(AppIdentifier);
            // The result is cached even when it is null, so the next check returns null and this
            // path runs again.
            AppPickerViewModel.CacheIcon(AppIdentifier, iconData);

            if (iconData != null)
            {
                SetBitmapFromBytes(iconData);
            }
        }
        finally
        {
            AppPickerViewModel.IconLoadSemaphore.Release();
        }
    }

    private void SetBitmapFromBytes(byte[] data)
    {
        try
        {
            using var stream = new System.IO.MemoryStream(data);
            // The stream is disposed when this method returns. Invalid bytes leave the previous
            // Icon unchanged instead of throwing to the caller.
            Icon = new Bitmap(stream);
        }
        catch
        {
            // Icon decode failed
        }
    }
}

/// <summary>
/// Editable view-model for a single weekday's schedule row.
/// </summary>
public partial class DayScheduleRow : ObservableObject
{
    public DayOfWeek Day { get; init; }
    public string DayName { get; init; } = "";

    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>
    /// When true, the day uses custom start/end times instead of the schedule defaults.
    /// </summary>
    [ObservableProperty]
    private bool _isCustom;

    [ObservableProperty]
    private string _startTime = "08:00";

    [ObservableProperty]
    private string _endTime = "18:00";
}

/// <summary>
/// Backs the wake word schedule editor dialog. Owns the default time range and
/// one row per weekday; the dialog reads <see cref="Days"/> directly for binding.
/// </summary>
public partial class WakeWordScheduleViewModel : ObservableObject
{
    /// <summary>
    /// True when the dialog was closed via Save; false on Cancel or close-X.
    /// </summary>
    public bool Saved { get; private set; }

    [ObservableProperty]
    private string _defaultStartTime = "08:00";

    [ObservableProperty]
    private string _defaultEndTime = "18:00";

    public ObservableCollection<DayScheduleRow> Days { get; } = new();

    public WakeWordScheduleViewModel()
    {
    }

    /// <summary>
    /// Populates rows from an existing schedule. Days missing from
    /// <see cref="WakeWordSchedule.DayOverrides"/> are enabled with default times.
    /// </summary>
    public void LoadFrom(WakeWordSchedule schedule)
    {
        DefaultStartTime = schedule.DefaultStartTime;
        DefaultEndTime = schedule.DefaultEndTime;

        Days.Clear();
        // Display order: Sunday first, then Mon–Sat (matches enum order).
        foreach (var dow in Enum.GetValues<DayOfWeek>())
        {
            var row = new DayScheduleRow
            {
                Day = dow,
                DayName = dow.ToString()
            };

            // Overrides are keyed by the integer value of DayOfWeek, with Sunday as 0, which must
            // match how ToSchedule writes them.
            if (schedule.DayOverrides.TryGetValue((int)dow, out var ds))
            {
                // Stored explicitly: row is "custom" by definition (got its own times).
                row.IsEnabled = ds.Enabled;
                row.IsCustom = true;
                row.StartTime = ds.StartTime;
                row.EndTime = ds.EndTime;
            }
            else
            {
                // Implicit — defaults to enabled with the global default time range.
                row.IsEnabled = true;
                row.IsCustom = false;
                row.StartTime = schedule.DefaultStartTime;
                row.EndTime = schedule.DefaultEndTime;
            }

            Days.Add(row);
        }
    }

    /// <summary>
    /// Builds a <see cref="WakeWordSchedule"/> from the current row state.
    /// Days that are enabled and not custom don't materialize into <c>DayOverrides</c>
    /// — they fall through to the global defaults at evaluation time.
    /// </summary>
    public WakeWordSchedule ToSchedule(bool enabled)
    {
        var schedule = new WakeWordSchedule
        {
            Enabled = enabled,
            DefaultStartTime = DefaultStartTime,
            DefaultEndTime = DefaultEndTime
        };

        foreach (var row in Days)
        {
            // An enabled row on default times adds nothing to DayOverrides, so a later change to
            // the default hours still reaches that day. Every other row is written out.
            if (row.IsEnabled && !row.IsCustom)
                continue; // implicit

            schedule.DayOverrides[(int)row.Day] = new DaySchedule
            {
                Enabled = row.IsEnabled,
                StartTime = row.IsCustom ? row.StartTime : DefaultStartTime,
                EndTime = row.IsCustom ? row.EndTime : DefaultEndTime
            };
        }

        return schedule;
    }

    [RelayCommand]
    private void Save()
    {
        // Save only sets the flag; the dialog's owner must check Saved and call ToSchedule to get
        // the result.
        Saved = true;
    }

    /// <summary>Gives a day its own hours, starting from the default ones.</summary>
    [RelayCommand]
    private void CustomizeDay(DayScheduleRow? day)
    {
        if (day == null) return;
        day.StartTime = DefaultStartTime;
        day.EndTime = DefaultEndTime;
        day.IsCustom = true;
    }

    [RelayCommand]
    private void ResetDay(DayScheduleRow? day)
    {
        if (day == null) return;
        // Setting IsEnabled last means the row then counts as implicit, so ToSchedule writes no
        // override for it.
        day.IsCustom = false;
        day.StartTime = DefaultStartTime;
        day.EndTime = DefaultEndTime;
        day.IsEnabled = true;
    }
}
