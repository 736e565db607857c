using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.ViewModels;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// The Private sync toggle and its rendered state.
/// </summary>
public partial class PrivateSyncSectionViewModel : ViewModelBase
{
    private readonly IPrivateSyncKeyService _keyService;
    private readonly IPrivateSyncCoordinator _coordinator;
    private readonly IUskProvider _uskProvider;
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _loc;
    private readonly ILogger<PrivateSyncSectionViewModel> _logger;

    // Suppresses the toggle change handler while value is set programmatically.
    private bool _suppressToggleHandler;

    [ObservableProperty]
    private bool _isPrivateSyncOn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    private bool _isTransitioning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    private bool _isModeUnknown;

    [ObservableProperty]
    private bool _isDeviceLocked;

    /// <summary>Whether outbound sync runs at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    private bool _isCloudSyncEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage), nameof(IsMessageSuccess))]
    private string _message = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMessageSuccess))]
    private bool _isMessageError;

    /// <summary>True when there is a message and it reports success.</summary>
    public bool IsMessageSuccess => HasMessage && !IsMessageError;

    /// <summary>True when there is a message to render.</summary>
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>The toggle is live unless a conversion is running, the mode is unknown or cloud sync is off.</summary>
    public bool CanToggle => !IsTransitioning && !IsModeUnknown && IsCloudSyncEnabled;

    /// <summary>
    /// Initializes a new instance of the <see cref="PrivateSyncSectionViewModel"/> class.
    /// </summary>
    public PrivateSyncSectionViewModel(
        IPrivateSyncKeyService keyService,
        IPrivateSyncCoordinator coordinator,
        IUskProvider uskProvider,
        ISettingsService settingsService,
        ILocalizationService loc,
        ILogger<PrivateSyncSectionViewModel> logger)
    {
        _keyService = keyService;
        _coordinator = coordinator;
        _uskProvider = uskProvider;
        _settingsService = settingsService;
        _loc = loc;
        _logger = logger;
    }

    /// <summary>Resolves the current mode and renders it. Called when the tab is shown.</summary>
    public async Task LoadAsync()
    {
        // Cloud sync state is read first because CanToggle depends on it; while it is false the
        // toggle stays disabled whatever the mode.
        var loaded = await _settingsService.LoadAsync();
        IsCloudSyncEnabled = loaded.CloudSyncEnabled;

        // Refresh any pending conversion direction before reading the mode.
        await _coordinator.RefreshPendingDirectionAsync();

        SyncPrivacyMode mode;
        SyncAccountKeyState keyState;
        // Any failure resolving the key state is treated as Unknown, which disables the toggle
        // rather than guessing a mode.
        try
        {
            keyState = await _keyService.GetAccountKeyStateAsync();
            mode = keyState.Mode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not resolve the private sync mode");
            mode = SyncPrivacyMode.Unknown;
        }

        IsModeUnknown = mode == SyncPrivacyMode.Unknown;
        // The toggle is set without the change handler, so loading never starts a conversion.
        SetToggleSilently(mode == SyncPrivacyMode.Private);

        // Per-device: the account can be Private while this machine lacks the key.
        IsDeviceLocked = mode == SyncPrivacyMode.Private && !await DeviceHasKeyAsync();
    }

    /// <summary>
    /// A read failure returns true, so an unreadable key store never shows the device as locked.
    /// </summary>
    private async Task<bool> DeviceHasKeyAsync()
    {
        try
        {
            return await _uskProvider.HasUskAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the local sync key");
            // Unknown: assume the device is fine rather than show a false lock.
            return true;
        }
    }

    /// <summary>
    /// Renders the toggle without running the change handler — the handler is what
    /// drives the server-side conversion.
    /// </summary>
    private void SetToggleSilently(bool value)
    {
        // The flag must wrap the assignment, because the generated setter calls
        // OnIsPrivateSyncOnChanged synchronously before returning.
        _suppressToggleHandler = true;
        IsPrivateSyncOn = value;
        _suppressToggleHandler = false;
    }

    /// <summary>
    /// Async void: the handler runs after the property already holds the new value, so a failure is
    /// undone by silently restoring the opposite value.
    /// </summary>
    async partial void OnIsPrivateSyncOnChanged(bool value)
    {
        if (_suppressToggleHandler)
        {
            return;
        }

        bool succeeded;
        try
        {
            succeeded = value ? await EnableAsync() : await DisableAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Private sync toggle change failed");
            succeeded = false;
        }

        if (!succeeded)
        {
            // Restoring silently keeps this rollback from starting the opposite conversion.
            SetToggleSilently(!value);
        }
    }

    /// <summary>
    /// Turns Private sync ON: mint a key, show it, then run the conversion.
    /// </summary>
    private async Task<bool> EnableAsync()
    {
        // Without a settings window there is no dialog owner, so the change is refused and the
        // toggle reverts.
        var owner = ResolveOwner();
        if (owner is null)
        {
            return false;
        }

        IsTransitioning = true;
        // Clearing the message first keeps an earlier outcome from showing during this conversion.
        SetMessage(string.Empty, false);
        try
        {
            string recoveryKey;
            try
            {
                recoveryKey = await _keyService.BeginEnableAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not mint a private sync key");
                SetMessage(_loc.GetString("settings.account.privateSync.msg.enableFailed"), true);
                return false;
            }

            var acknowledged = await RecoveryKeyDialog.ShowAsync(owner, recoveryKey);
            if (!acknowledged)
            {
                // The minted key is cleared when the user backs out, so an unacknowledged key does
                // not stay on this device.
                await _keyService.ClearLocalKeyAsync();
                _logger.LogInformation("Private sync enable abandoned at the recovery-key dialog");
                return false;
            }

            var result = await _coordinator.EnableAsync();
            // The message is marked an error for every outcome except Success, including the
            // roll-forward case that still returns true.
            SetMessage(PrivateSyncMessages.ForConversion(result.Outcome, enabling: true, _loc), result.Outcome != PrivateSyncConversionOutcome.Success);

            // Roll-forward is the one non-success outcome that keeps the toggle on.
            if (result.Outcome == PrivateSyncConversionOutcome.CompletedWithProviderRollForward)
            {
                // The account is Private but this device still needs the key: keep the
                // toggle on, lock the device and ask for the recovery key.
                IsDeviceLocked = true;
                await PromptForRecoveryKeyAsync(owner);
                return true;
            }

            if (result.Outcome != PrivateSyncConversionOutcome.Success)
            {
                // Any other failure: the toggle reverts.
                return false;
            }

            IsDeviceLocked = false;
            return true;
        }
        finally
        {
            // IsTransitioning is reset in finally so CanToggle comes back even when a call throws.
            IsTransitioning = false;
        }
    }

    /// <summary>
    /// Turns Private sync OFF after a confirmation.
    /// </summary>
    private async Task<bool> DisableAsync()
    {
        var owner = ResolveOwner();
        if (owner is null)
        {
            return false;
        }

        // Turning off requires explicit confirmation; cancelling returns false, which flips the
        // toggle back on.
        var confirmed = await ConfirmationDialog.ShowAsync(
            owner,
            _loc.GetString("settings.account.privateSync.disableDialog.title"),
            _loc.GetString("settings.account.privateSync.disableDialog.message"),
            _loc.GetString("settings.account.privateSync.disableDialog.confirm"),
            isDestructive: true,
            cancelText: _loc.GetString("common.cancel"));
        if (!confirmed)
        {
            return false;
        }

        // The transition starts only after confirmation, so the toggle stays live while the dialog
        // is open.
        IsTransitioning = true;
        SetMessage(string.Empty, false);
        try
        {
            var result = await _coordinator.DisableAsync();
            SetMessage(PrivateSyncMessages.ForConversion(result.Outcome, enabling: false, _loc), result.Outcome != PrivateSyncConversionOutcome.Success);

            if (result.Outcome != PrivateSyncConversionOutcome.Success)
            {
                return false;
            }

            IsDeviceLocked = false;
            return true;
        }
        finally
        {
            IsTransitioning = false;
        }
    }

    /// <summary>Opens the recovery-key prompt for a device that lacks the key.</summary>
    [RelayCommand]
    private async Task UnlockAsync()
    {
        var owner = ResolveOwner();
        if (owner is null)
        {
            return;
        }

        await PromptForRecoveryKeyAsync(owner);
    }

    private async Task PromptForRecoveryKeyAsync(Window owner)
    {
        // The dialog calls UnlockAsync itself for each entered key; a null result means it was
        // dismissed and leaves message and lock state untouched.
        var result = await EnterRecoveryKeyDialog.ShowAsync(
            owner,
            key => _coordinator.UnlockAsync(key));

        if (result is null)
        {
            return;
        }

        SetMessage(
            PrivateSyncMessages.ForUnlockResult(result.Value, _loc),
            result.Value != UnlockResult.Success);

        if (result.Value == UnlockResult.Success)
        {
            IsDeviceLocked = false;
        }
    }

    private void SetMessage(string text, bool isError)
    {
        Message = text;
        IsMessageError = isError;
    }

    private static Window? ResolveOwner()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }

        // Only a SettingsWindow can own the dialogs; with none open, callers abort.
        return desktop.Windows.OfType<SettingsWindow>().FirstOrDefault();
    }
}
