/*
 * Backs the audio settings page. It holds the editable values for the input device, sound effects,
 * silence timeout, maximum recording duration, dictation mode and filter toggles. IsDirty compares
 * them with the last TakeSnapshot, and the page saves or reverts through delegates the host
 * supplies. The device list is loaded from the enumerator and reloaded on command, on
 * device-change events and a few seconds after system wake; after each reload the selection is
 * restored, matched again, or falls back to the default or first device while the user's preferred
 * id is kept. Turning the deep filter on without its model first tries an embedded extraction,
 * then asks for consent and downloads while a progress window is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Services;
using Avalonia.Threading;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Audio;
using BrasaVik.UI.Services;
using BrasaVik.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class AudioSettingsViewModel : ViewModelBase, ISettingsPage
{
    private readonly IAudioDeviceEnumerator _deviceEnumerator;
    /// <summary>
    /// The optional services may be null, and each use checks for that. Without them the sound
    /// tests, wake and device-change refreshes, readiness resets and microphone probes are skipped.
    /// </summary>
    private readonly ISoundEffectService? _soundEffectService;
    private readonly ILogger<AudioSettingsViewModel> _logger;
    private readonly ILocalizationService _loc;
    private readonly ISleepWakeNotifier? _sleepWakeNotifier;
    private readonly IAudioDeviceChangeNotifier? _deviceChangeNotifier;
    private readonly MicrophoneReadinessChecker? _micReadiness;
    private readonly IMicrophoneStateService? _micStateService;
    /// <summary>
    /// LoadFromAsync sets this id, and only the next RefreshDevicesAsync reads it. That call
    /// selects the matching device, or null if the device is gone, and then clears it.
    /// </summary>
    private string? _pendingDeviceId;
    private string? _preferredDeviceId; // last user-chosen device; survives fallback
    private bool _isAutoFallback; // keeps fallback selections from overwriting the preferred device
    [ObservableProperty] private AudioDevice? _selectedDevice;

    [ObservableProperty] private int _selectedDictationModeIndex;
    [ObservableProperty] private bool _isCloudAsr;
    /// <summary>
    /// This is true only for cloud ASR combined with live preview. Both OnIsCloudAsrChanged and
    /// OnSelectedDictationModeIndexChanged raise its change notification.
    /// </summary>
    public bool IsLivePreviewRestricted => IsCloudAsr && SelectedDictationMode == DictationMode.LivePreview;
    [ObservableProperty] private bool _whisperModeEnabled;
    [ObservableProperty] private bool _deepFilterEnabled;
    [ObservableProperty] private bool _deepFilterDownloading;
    /// <summary>
    /// This starts as the default struct, with a null id, false flags and zero numbers. Until
    /// TakeSnapshot runs, loaded values such as a 30 second timeout compare against 0, so IsDirty
    /// reports true.
    /// </summary>
    private AudioSnapshot _snapshot;
    /// <summary>
    /// While this is set, OnDeepFilterEnabledChanged returns at once. Programmatic writes then
    /// start no model extraction or prompt, and raise no IsDirty notification, so callers must
    /// raise that themselves.
    /// </summary>
    private bool _suppressDeepFilterToggle;

    public string? SelectedDictationModeOption
    {
        // An index outside the options yields null. For example, index 2 with two options gives
        // null.
        get => SelectedDictationModeIndex >= 0 && SelectedDictationModeIndex < DictationModeOptions.Count
            ? DictationModeOptions[SelectedDictationModeIndex]
            : null;
        set
        {
            // A null or unknown label maps to index 0, so the binding can never store -1.
            var index = value is not null ? DictationModeOptions.IndexOf(value) : -1;
            SelectedDictationModeIndex = index >= 0 ? index : 0;
        }
    }

    /// <summary>
    /// The index is cast straight to the enum, so the order of the labels built in the constructor
    /// must match DictationMode's numeric values. LoadFromAsync does the reverse cast.
    /// </summary>
    public DictationMode SelectedDictationMode => (DictationMode)SelectedDictationModeIndex;

    public string? SelectedDeviceId => SelectedDevice?.Id;
    public string? PreferredDeviceId => _preferredDeviceId;
    public bool HasSoundEffects => _soundEffectService is not null;

    /// <summary>
    /// When this is null, SavePageAsync skips persisting but still takes a snapshot and shows the
    /// success toast.
    /// </summary>
    public Func<Task>? PersistAsync { get; set; }
    /// <summary>
    /// When this is null, CancelPageAsync reverts without asking. When it returns false, nothing is
    /// reverted.
    /// </summary>
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    /// <summary>
    /// The device is compared by Id only. IsCloudAsr and DeepFilterDownloading are not part of the
    /// comparison.
    /// </summary>
    public bool IsDirty => SelectedDevice?.Id != _snapshot.SelectedDeviceId
        || SoundEffectsEnabled != _snapshot.SoundEffectsEnabled
        || SilenceTimeoutSeconds != _snapshot.SilenceTimeoutSeconds
        || MaxRecordingDurationSeconds != _snapshot.MaxRecordingDurationSeconds
        || SelectedDictationModeIndex != _snapshot.SelectedDictationModeIndex
        || WhisperModeEnabled != _snapshot.WhisperModeEnabled
        || LowpassFilterEnabled != _snapshot.LowpassFilterEnabled
        || DeepFilterEnabled != _snapshot.DeepFilterEnabled;

    public void TakeSnapshot()
    {
        _snapshot = new AudioSnapshot(
            SelectedDevice?.Id,
            SoundEffectsEnabled,
            SilenceTimeoutSeconds,
            MaxRecordingDurationSeconds,
            SelectedDictationModeIndex,
            WhisperModeEnabled,
            LowpassFilterEnabled,
            DeepFilterEnabled);
        OnPropertyChanged(nameof(IsDirty));
    }

    public void RevertToSnapshot()
    {
        // Restoring DeepFilterEnabled to true must not start the extraction or download prompt.
        // The finally block clears the flag even if a setter throws.
        _suppressDeepFilterToggle = true;
        try
        {
            SoundEffectsEnabled = _snapshot.SoundEffectsEnabled;
            SilenceTimeoutSeconds = _snapshot.SilenceTimeoutSeconds;
            MaxRecordingDurationSeconds = _snapshot.MaxRecordingDurationSeconds;
            SelectedDictationModeIndex = _snapshot.SelectedDictationModeIndex;
            // If the saved id is no longer enumerated, FirstOrDefault gives null. Null differs
            // from the snapshot id, so the page stays dirty. Because this is no fallback,
            // OnSelectedDeviceChanged also records a non-null result as the preferred device.
            SelectedDevice = _snapshot.SelectedDeviceId is not null
                ? AvailableDevices.FirstOrDefault(d => d.Id == _snapshot.SelectedDeviceId)
                : null;
            WhisperModeEnabled = _snapshot.WhisperModeEnabled;
            LowpassFilterEnabled = _snapshot.LowpassFilterEnabled;
            DeepFilterEnabled = _snapshot.DeepFilterEnabled;
        }
        finally
        {
            _suppressDeepFilterToggle = false;
        }
        // This is needed because the suppressed DeepFilter handler raised no IsDirty notification
        // of its own.
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task SavePageAsync()
    {
        // If PersistAsync throws, the exception leaves the method before TakeSnapshot and the
        // toast run, so the page stays dirty.
        if (PersistAsync is not null)
            await PersistAsync();
        TakeSnapshot();
        ShowSuccessToast(_loc.GetString("status.settingsSaved"));
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private async Task CancelPageAsync()
    {
        // A clean page returns at once, and no confirmation dialog appears.
        if (!IsDirty) return;
        if (ConfirmDiscardAction is not null)
            if (!await ConfirmDiscardAction()) return;
        RevertToSnapshot();
        ShowToast(_loc.GetString("status.changesReverted"), ToastSeverity.Info);
    }

    /// <summary>
    /// Without a device or a state service, the status becomes unknown at once. Otherwise the probe
    /// runs on the thread pool so it cannot block the UI thread.
    /// </summary>
    private void RefreshMicrophoneStatus()
    {
        var device = SelectedDevice;
        if (device is null || _micStateService is null)
        {
            MicrophoneStatus = _loc.GetString("settings.audio.micStatus.unknown");
            return;
        }

        var deviceId = device.Id;
        _ = Task.Run(() =>
        {
            var result = _micStateService.Probe(deviceId);
            // Every availability value other than Ok, Muted and VolumeTooLow shows as unknown.
            var status = result.Availability switch
            {
                MicrophoneAvailability.Ok => _loc.GetString("settings.audio.micStatus.ok"),
                MicrophoneAvailability.Muted => _loc.GetString("settings.audio.micStatus.muted"),
                MicrophoneAvailability.VolumeTooLow => _loc.GetString("settings.audio.micStatus.volumeLow"),
                _ => _loc.GetString("settings.audio.micStatus.unknown")
            };

            Dispatcher.UIThread.Post(() =>
            {
                // The result is applied only if the same device is still selected. A slow probe
                // for an earlier device therefore cannot overwrite the status of the current one.
                if (SelectedDevice?.Id == deviceId)
                    MicrophoneStatus = status;
            });
        });
    }

    /// <summary>
    /// The defaults are a 30 second silence timeout, a 300 second recording limit, and sound
    /// effects and the lowpass filter switched on.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AudioDevice> _availableDevices = [];
    [ObservableProperty] private bool _soundEffectsEnabled = true;
    [ObservableProperty] private int _silenceTimeoutSeconds = 30;
    [ObservableProperty] private int _maxRecordingDurationSeconds = 300;
    public List<string> DictationModeOptions { get; private set; } = [];
    [ObservableProperty] private bool _lowpassFilterEnabled = true;
    [ObservableProperty] private string _pageStatusMessage = string.Empty;
    [ObservableProperty] private string _microphoneStatus = string.Empty;

    public AudioSettingsViewModel(
        IAudioDeviceEnumerator deviceEnumerator,
        ILogger<AudioSettingsViewModel> logger,
        ILocalizationService localizationService,
        ISoundEffectService? soundEffectService = null,
        ISleepWakeNotifier? sleepWakeNotifier = null,
        IAudioDeviceChangeNotifier? deviceChangeNotifier = null,
        MicrophoneReadinessChecker? micReadiness = null,
        IMicrophoneStateService? micStateService = null)
    {
        _deviceEnumerator = deviceEnumerator;
        _soundEffectService = soundEffectService;
        _logger = logger;
        _loc = localizationService;
        _sleepWakeNotifier = sleepWakeNotifier;
        _deviceChangeNotifier = deviceChangeNotifier;
        _micReadiness = micReadiness;
        _micStateService = micStateService;
        // Standard must stay at index 0 and live preview at index 1, because SelectedDictationMode
        // casts the index directly.
        DictationModeOptions =
        [
            _loc.GetString("settings.whisper.standard"),
            _loc.GetString("settings.whisper.livePreview"),
        ];

        // Both events end up in RefreshDevicesOnEventAsync, and the wake event goes through a
        // delay first.
        if (_sleepWakeNotifier is not null)
            _sleepWakeNotifier.SystemWoke += OnSystemWoke;

        if (_deviceChangeNotifier is not null)
            _deviceChangeNotifier.DevicesChanged += OnDevicesChanged;
    }

    /// <summary>
    /// This is stamped after each event-driven refresh. MinValue means the first wake refresh is
    /// never skipped.
    /// </summary>
    private DateTime _lastRefreshUtc = DateTime.MinValue;

    private async void OnSystemWoke(object? sender, EventArgs e)
    {
        _logger.LogDebug("System woke — scheduling delayed device list refresh");
        // The handler waits 3 seconds, then skips the refresh if an event refresh finished within
        // the last 5 seconds. For example, a device change handled 2 seconds after wake is 1
        // second old at the check, so the wake refresh is skipped.
        await Task.Delay(TimeSpan.FromSeconds(3));

        if ((DateTime.UtcNow - _lastRefreshUtc).TotalSeconds < 5)
        {
            _logger.LogDebug("Post-wake refresh skipped — DevicesChanged already handled it");
            return;
        }

        await RefreshDevicesOnEventAsync("post-wake");
    }

    private async void OnDevicesChanged(object? sender, EventArgs e)
    {
        await RefreshDevicesOnEventAsync("device-change");
    }

    private async Task RefreshDevicesOnEventAsync(string reason)
    {
        try
        {
            // The whole refresh runs on the UI thread because it replaces the bound collection and
            // selection.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Only the sets of ids are compared, so a reorder or a renamed device counts as no
                // change.
                var previousIds = AvailableDevices.Select(d => d.Id).ToHashSet();

                await RefreshDevicesAsync();
                _lastRefreshUtc = DateTime.UtcNow;

                var newIds = AvailableDevices.Select(d => d.Id).ToHashSet();
                if (!previousIds.SetEquals(newIds))
                {
                    // When the list changed and the preferred device has reappeared, the code
                    // switches back to it. For example, if the preferred microphone is unplugged,
                    // the default device is taken as a fallback; once the microphone is plugged in
                    // again, it is selected again.
                    if (_preferredDeviceId is not null &&
                        SelectedDevice?.Id != _preferredDeviceId)
                    {
                        var preferred = AvailableDevices.FirstOrDefault(d => d.Id == _preferredDeviceId);
                        if (preferred is not null)
                            SelectedDevice = preferred;
                    }

                    _logger.LogInformation("Device list updated ({Reason}): {Names}", reason,
                        string.Join(", ", AvailableDevices.Select(d => d.Name)));
                }
                else
                {
                    _logger.LogDebug("Device refresh ({Reason}) — no change in device list", reason);
                }
            });
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, because both callers are async void event
            // handlers.
            _logger.LogWarning(ex, "Failed to refresh devices ({Reason})", reason);
        }
    }

    [RelayCommand]
    private void PlayTestStart()
    {
        // The service type name is logged, or NULL when the service is absent; the sound call is
        // then a no-op.
        _logger.LogInformation("PlayTestStart clicked, service={ServiceType}", _soundEffectService?.GetType().Name ?? "NULL");
        _soundEffectService?.PlayStart();
    }

    [RelayCommand]
    private void PlayTestStop()
    {
        _logger.LogInformation("PlayTestStop clicked, service={ServiceType}", _soundEffectService?.GetType().Name ?? "NULL");
        _soundEffectService?.PlayStop();
    }

    [RelayCommand]
    private void PlayTestCancel()
    {
        _logger.LogInformation("PlayTestCancel clicked, service={ServiceType}", _soundEffectService?.GetType().Name ?? "NULL");
        _soundEffectService?.PlayCancel();
    }

    public async Task LoadFromAsync(
        string? selectedDeviceId,
        bool soundEffectsEnabled,
        AppSettings settings,
        DictationMode dictationMode)
    {
        // The device id cannot be matched until the devices are enumerated, so it is stored here
        // and resolved by the refresh at the end of this method.
        _pendingDeviceId = selectedDeviceId;
        _preferredDeviceId = selectedDeviceId;
        SoundEffectsEnabled = soundEffectsEnabled;
        SilenceTimeoutSeconds = settings.SilenceTimeoutSeconds;
        MaxRecordingDurationSeconds = settings.MaxRecordingDurationSeconds;
        SelectedDictationModeIndex = (int)dictationMode;
        WhisperModeEnabled = settings.WhisperModeEnabled;
        LowpassFilterEnabled = settings.AudioProcessing.LowpassFilterEnabled;
        // This suppresses the change handler while loading; the explicit check below decides
        // whether the model is needed.
        _suppressDeepFilterToggle = true;
        DeepFilterEnabled = settings.AudioProcessing.DeepFilterEnabled;
        _suppressDeepFilterToggle = false;
        if (DeepFilterEnabled)
        {
            var modelManager = App.Services.GetService<IDeepFilterModelManager>();
            if (modelManager is not null && !modelManager.IsModelDownloaded())
            {
                // The task is not awaited, so the device refresh below proceeds while extraction
                // or the prompt runs.
                TryExtractOrPromptDeepFilterAsync(modelManager);
            }
        }
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Fire-and-forget: attempt to extract the model from bundled assets first.
    /// If extraction fails (production build without bundled assets), show the
    /// download confirmation dialog.
    /// </summary>
    private async Task TryExtractOrPromptDeepFilterAsync(IDeepFilterModelManager modelManager)
    {
        try
        {
            // Extraction runs on the thread pool. Both a false result and any exception lead on to
            // the consent dialog.
            if (await Task.Run(() => modelManager.TryExtractEmbeddedModel(null)))
                return; // extracted from bundle — no network needed
        }
        catch
        {
            // Extraction failed — fall through to download dialog
        }

        // The feature is switched off and the snapshot is updated to match, so this forced change
        // does not show as unsaved. For example, a snapshot of true and a value now of false both
        // become false, and IsDirty stays false. The feature is turned on again only after a
        // successful download.
        _suppressDeepFilterToggle = true;
        DeepFilterEnabled = false;
        _suppressDeepFilterToggle = false;
        _snapshot = _snapshot with { DeepFilterEnabled = false };
        OnPropertyChanged(nameof(IsDirty));
        await PromptAndDownloadDeepFilterAsync(modelManager);
    }

    /// <summary>
    /// Returns the first visible SettingsWindow among the desktop windows, or null when the
    /// lifetime is not a classic desktop one.
    /// </summary>
    private static Window? FindSettingsWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var w in desktop.Windows)
            {
                if (w is SettingsWindow sw && w.IsVisible)
                    return sw;
            }
        }
        return null;
    }

    /// <summary>
    /// The dialog has a fixed size and opens centred on its owner. It uses ContentBackgroundBrush
    /// for the current theme variant when that resource exists and is a brush.
    /// </summary>
    private static Window CreateThemedDialog(string title, double width, double height)
    {
        var window = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        if (Avalonia.Application.Current?.TryGetResource(
                "ContentBackgroundBrush",
                Avalonia.Application.Current.ActualThemeVariant,
                out var bgObj) == true)
        {
            if (bgObj is IBrush bgBrush)
                window.Background = bgBrush;
        }

        return window;
    }

    /// <summary>
    /// The dialog is modal over the settings window when one is visible; otherwise it opens as a
    /// free-standing window.
    /// </summary>
    private static void ShowOnSettingsMonitor(Window dialog)
    {
        var settingsWindow = FindSettingsWindow();
        if (settingsWindow is not null)
            dialog.ShowDialog(settingsWindow);
        else
            dialog.Show();
    }

    private async Task PromptAndDownloadDeepFilterAsync(IDeepFilterModelManager modelManager)
    {
        // The TaskCompletionSource is settled by whichever happens first, so TrySetResult ignores
        // later results. For example, Download sets true, then Close raises Closing, whose false
        // is dropped.
        var confirmed = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var tcs = new TaskCompletionSource<bool>();
            var consentWindow = CreateThemedDialog(
                _loc.GetString("dialog.deepFilter.consent.title"), 480, 220);

            var downloadButton = new Button
            {
                Content = _loc.GetString("common.download"),
                MinWidth = 100,
            };
            var cancelButton = new Button
            {
                Content = _loc.GetString("common.cancel"),
                MinWidth = 80,
            };
            downloadButton.Click += (_, _) => { tcs.TrySetResult(true); consentWindow.Close(); };
            cancelButton.Click += (_, _) => { tcs.TrySetResult(false); consentWindow.Close(); };
            consentWindow.Closing += (_, _) =>
            {
                tcs.TrySetResult(false);
            };

            consentWindow.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = _loc.GetString("dialog.deepFilter.consent.title"),
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 16,
                    },
                    new TextBlock
                    {
                        Text = _loc.GetString("dialog.deepFilter.consent.description"),
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.85,
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancelButton, downloadButton },
                    },
                },
            };

            ShowOnSettingsMonitor(consentWindow);
            // Returning tcs.Task from InvokeAsync makes the outer await wait for the user's
            // choice, not just for the dialog to open.
            return tcs.Task;
        });
        if (!confirmed)
            return;

        // These controls are declared outside the lambda so that the progress callback and the
        // success and error paths can update them later.
        Window? progressWindow = null;
        ProgressBar? progressBar = null;
        TextBlock? statusText = null;
        TextBlock? titleText = null;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Height = 20,
            };
            statusText = new TextBlock
            {
                Text = _loc.GetString("dialog.deepFilter.downloading"),
                Opacity = 0.7,
            };
            titleText = new TextBlock
            {
                Text = _loc.GetString("dialog.deepFilter.downloadingModel"),
                FontWeight = FontWeight.SemiBold,
            };

            progressWindow = CreateThemedDialog(
                _loc.GetString("dialog.deepFilter.downloadingWindowTitle"), 420, 150);
            progressWindow.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 12,
                Children = { titleText, progressBar, statusText },
            };
            ShowOnSettingsMonitor(progressWindow);
        });

        try
        {
            // DeepFilterDownloading stays true for the whole download, and the finally block
            // resets it on both success and failure.
            DeepFilterDownloading = true;
            await modelManager.DownloadModelAsync(
                new Progress<float>(p =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (progressBar is not null) progressBar.Value = p * 100;
                        if (statusText is not null) statusText.Text = _loc.GetString("dialog.deepFilter.downloadingProgress", p.ToString("P0"));
                    });
                }), CancellationToken.None);

            // The flag is turned on with suppression so the handler does not check for the model
            // again. The snapshot still holds false, so IsDirty computes true until the page is
            // saved.
            _suppressDeepFilterToggle = true;
            DeepFilterEnabled = true;
            _suppressDeepFilterToggle = false;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (titleText is not null) titleText.Text = _loc.GetString("dialog.deepFilter.success");
                if (progressBar is not null) { progressBar.Value = 100; progressBar.IsVisible = false; }
                if (statusText is not null) statusText.Text = _loc.GetString("dialog.deepFilter.successHint");
                // progressWindow was assigned by the earlier InvokeAsync, and its content is the
                // StackPanel built there; the OK button is appended to it.
                var sp = (StackPanel)progressWindow!.Content!;
                var closeButton = new Button
                {
                    Content = _loc.GetString("common.ok"),
                    MinWidth = 80,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                };
                closeButton.Click += (_, _) => progressWindow.Close();
                sp.Children.Add(closeButton);
            });
        }
        catch (Exception ex)
        {
            // On failure DeepFilterEnabled stays false, and the exception message is shown in the
            // progress window.
            _logger.LogError(ex, "Failed to download DeepFilterNet model");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (titleText is not null) titleText.Text = _loc.GetString("dialog.deepFilter.failed");
                if (progressBar is not null) progressBar.IsVisible = false;
                if (statusText is not null) statusText.Text = ex.Message;
                var sp = (StackPanel)progressWindow!.Content!;
                var errorCloseButton = new Button
                {
                    Content = _loc.GetString("common.ok"),
                    MinWidth = 80,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                };
                errorCloseButton.Click += (_, _) => progressWindow.Close();
                sp.Children.Add(errorCloseButton);
            });
        }
        finally
        {
            DeepFilterDownloading = false;
        }
    }

    /// <summary>
    /// Only the two filter flags go into the processing settings.
    /// </summary>
    public AudioProcessingSettings ToAudioProcessingSettings() => new()
    {
        LowpassFilterEnabled = LowpassFilterEnabled,
        DeepFilterEnabled = DeepFilterEnabled,
    };

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        try
        {
            // The cache is refreshed before enumerating, so devices that were just plugged in or
            // removed are reflected.
            await _deviceEnumerator.ForceRefreshDeviceCacheAsync();
            var devices = await _deviceEnumerator.GetInputDevicesAsync();
            // The collection is replaced, so any existing selection refers to an old instance and
            // has to be matched again by Id.
            AvailableDevices = new ObservableCollection<AudioDevice>(devices);

            if (_pendingDeviceId is not null)
            {
                // If the loaded id is missing, the selection becomes null and the default fallback
                // below chooses a device. The fallback flag keeps the loaded id as the preferred
                // one.
                SelectedDevice = AvailableDevices.FirstOrDefault(d => d.Id == _pendingDeviceId);
                _pendingDeviceId = null;
            }
            else if (SelectedDevice is not null)
            {
                // Finding the selection again is no user choice, so the preferred id is kept.
                var selectedId = SelectedDevice.Id;
                _isAutoFallback = true;
                try
                {
                    // This picks the new instance with the same Id, or null when that device
                    // disappeared, which hands over to the fallback.
                    SelectedDevice = AvailableDevices.FirstOrDefault(d => d.Id == selectedId);
                }
                finally
                {
                    _isAutoFallback = false;
                }
            }

            // The fallback prefers the IsDefault device and otherwise takes the first one.
            // _isAutoFallback keeps _preferredDeviceId unchanged so that a later event refresh can
            // return to it.
            if (SelectedDevice is null && AvailableDevices.Count > 0)
            {
                _isAutoFallback = true;
                try
                {
                    SelectedDevice = AvailableDevices.FirstOrDefault(d => d.IsDefault)
                        ?? AvailableDevices[0];
                }
                finally
                {
                    _isAutoFallback = false;
                }
            }

            // The status is probed once the selection has settled.
            RefreshMicrophoneStatus();
        }
        catch (Exception ex)
        {
            // Enumeration errors are not propagated, so LoadFromAsync still completes and an error
            // toast is shown.
            _logger.LogError(ex, "Failed to enumerate audio devices");
            ShowErrorToast(_loc.GetString("status.failedToLoadDevices"));
        }
    }

    /// <summary>
    /// A null value never clears the preferred id, and fallback selections do not replace it.
    /// Readiness is reset for each newly selected device.
    /// </summary>
    partial void OnSelectedDeviceChanged(AudioDevice? value)
    {
        OnPropertyChanged(nameof(IsDirty));
        if (!_isAutoFallback && value is not null)
            _preferredDeviceId = value.Id;
        if (value is not null)
            _micReadiness?.ResetForDevice(value.Id);
        RefreshMicrophoneStatus();
    }

    partial void OnSoundEffectsEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSilenceTimeoutSecondsChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnMaxRecordingDurationSecondsChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    /// <summary>
    /// This notifies the computed properties that are derived from the index.
    /// </summary>
    partial void OnSelectedDictationModeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(SelectedDictationModeOption));
        OnPropertyChanged(nameof(IsLivePreviewRestricted));
    }
    partial void OnIsCloudAsrChanged(bool value) => OnPropertyChanged(nameof(IsLivePreviewRestricted));
    partial void OnWhisperModeEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnLowpassFilterEnabledChanged(bool value) => OnPropertyChanged(nameof(IsDirty));
    /// <summary>
    /// Turning the filter on while the model is missing starts extraction or the consent prompt.
    /// Turning it off only changes IsDirty.
    /// </summary>
    partial void OnDeepFilterEnabledChanged(bool value)
    {
        if (_suppressDeepFilterToggle) return;
        if (value)
        {
            var modelManager = App.Services.GetService<IDeepFilterModelManager>();
            if (modelManager is not null && !modelManager.IsModelDownloaded())
            {
                TryExtractOrPromptDeepFilterAsync(modelManager);
            }
        }
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// This is a record struct so that TryExtractOrPromptDeepFilterAsync can copy it with `with`
    /// and change a single field.
    /// </summary>
    private record struct AudioSnapshot(
        string? SelectedDeviceId,
        bool SoundEffectsEnabled,
        int SilenceTimeoutSeconds,
        int MaxRecordingDurationSeconds,
        int SelectedDictationModeIndex,
        bool WhisperModeEnabled,
        bool LowpassFilterEnabled,
        bool DeepFilterEnabled);
}
