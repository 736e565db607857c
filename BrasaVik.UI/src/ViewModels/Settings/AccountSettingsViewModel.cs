/*
 * Backs the account tab of the settings window: it loads the persisted platform account, refreshes
 * it from the server, and turns it into bindable state for sign-in, license activation and
 * removal, trial usage, cloud sync and diagnostics. LoadAsync is the entry point: it reads
 * settings from disk, syncs the account when a user id is stored, and then RefreshPlanStateAsync
 * and UpdateEffectiveTier work out the effective tier and upgrade eligibility. Each command writes
 * its result to the observable fields and, where the service has persisted changes, reads settings
 * from disk again. Commands that must not overlap use busy flags that feed the CanExecute checks,
 * and the partial change hooks at the end raise notifications for the computed display properties.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Account;
using BrasaVik.Core.Diagnostics;
using BrasaVik.Core.Services;
using BrasaVik.Core.ViewModels;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// ViewModel for Account Settings tab in SettingsWindow.
/// </summary>
public partial class AccountSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly IPlatformAuthService _platformAuthService;
    private readonly ISettingsService _settingsService;
    private readonly IDiagnosticReportCollector _diagnosticReportCollector;
    private readonly IDiagnosticReportSender _diagnosticReportSender;
    /// <summary>
    /// Optional dependency; SendDiagnosticReportAsync does nothing when it is null.
    /// </summary>
    private readonly IDictationDiagnosticRunner? _diagnosticRunner;
    private readonly ILocalizationService _loc;
    private readonly ILogger<AccountSettingsViewModel> _logger;

    /// <summary>
    /// True whenever a platform user id is stored; after sign-out it follows device registration
    /// instead, so it can stay true while IsAuthenticated is false.
    /// </summary>
    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private string _accountUserId = string.Empty;

    [ObservableProperty]
    private string _accountEmail = string.Empty;

    [ObservableProperty]
    private string _accountDisplayName = string.Empty;

    /// <summary>
    /// Tier reported for the signed-in account; UpdateEffectiveTier weighs it against DeviceTier.
    /// </summary>
    [ObservableProperty]
    private string _accountTier = string.Empty;

    [ObservableProperty]
    private bool _cloudSyncEnabled;

    [ObservableProperty]
    private string _deviceId = string.Empty;

    /// <summary>
    /// Tier held by the device itself, for example after a license is activated; it can outrank the
    /// account tier.
    /// </summary>
    [ObservableProperty]
    private string _deviceTier = string.Empty;

    /// <summary>
    /// Higher-ranked of AccountTier and DeviceTier, or the plan state resolver's result after
    /// RefreshPlanStateAsync; never left empty.
    /// </summary>
    [ObservableProperty]
    private string _effectiveTier = string.Empty;

    /// <summary>
    /// Null or text built by RecoveryNoticeText from the persisted pending recovery device id and
    /// API key presence.
    /// </summary>
    [ObservableProperty]
    private string? _recoveryNotice;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private bool _isActivatingLicense;

    [ObservableProperty]
    private bool _isRemovingLicense;

    [ObservableProperty]
    private string _licenseMessage = string.Empty;

    [ObservableProperty]
    private bool _isLicenseError;

    [ObservableProperty]
    private bool _isLicenseActivated;

    /// <summary>
    /// Short visible part of the activated license key, read from disk after activation and cleared
    /// on removal.
    /// </summary>
    [ObservableProperty]
    private string _activatedLicensePrefix = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _successMessage = string.Empty;

    [ObservableProperty]
    private bool _isTrialActive;

    /// <summary>
    /// Raw trial counters from the server; the formatted and percent properties are derived from
    /// these two values.
    /// </summary>
    [ObservableProperty]
    private decimal _trialAudioSecondsUsed;

    [ObservableProperty]
    private decimal _trialAudioSecondsLimit;

    [ObservableProperty]
    private string _trialEndReason = string.Empty;

    [ObservableProperty]
    private bool _isTrialExpired;

    [ObservableProperty]
    private bool _isUpgradeEligible;

    [ObservableProperty]
    private bool _isRefreshing;

    /// <summary>
    /// Cloud-sync status subview model. Owns the cloud-sync cluster (status,
    /// last-sync timestamp, events counter, error, force-sync).
    /// </summary>
    public CloudSyncStatusViewModel SyncStatus { get; }

    /// <summary>
    /// Local encrypted backup & restore subview model.
    /// View binds against <see cref="PrivateSync"/>.
    /// </summary>
    public PrivateSyncSectionViewModel PrivateSync { get; }

    /// <summary>
    /// The same controller instance is passed to SyncStatus, so force syncs and the status view
    /// share one source of state.
    /// </summary>
    private readonly ICloudSyncController _cloudSyncController;

    [ObservableProperty]
    private bool _isForceSyncing;

    /// <summary>
    /// Clean two-letter monogram for the account avatar.
    /// Uses display name when available; falls back to email's local part.
    /// </summary>
    public string AccountInitials => BuildInitials(AccountDisplayName, AccountEmail);

    /// <summary>
    /// Picks the display name when it has non-whitespace text, otherwise the email, splits on
    /// spaces and punctuation, and upper-cases the first letter of the first two tokens. Examples:
    /// "first last" gives "FL", an email "first.last@host" with no display name also gives "FL",
    /// "solo" gives "S", and "@@" leaves no tokens and gives an empty string.
    /// </summary>
    private static string BuildInitials(string displayName, string email)
    {
        var source = !string.IsNullOrWhiteSpace(displayName)
            ? displayName
            : email;

        if (string.IsNullOrWhiteSpace(source))
            return string.Empty;

        var tokens = source.Split(new[] { ' ', '.', '_', '-', '@' },
            StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Length == 0)
            return string.Empty;

        // Safe to index [0] because RemoveEmptyEntries guarantees each token has at least one
        // character.
        var first = char.ToUpperInvariant(tokens[0][0]);
#pragma warning disable S3220
        if (tokens.Length == 1)
            return first.ToString();
#pragma warning restore S3220

        var second = char.ToUpperInvariant(tokens[1][0]);
        return $"{first}{second}";
    }

    [ObservableProperty]
    private bool _showDeviceIdCopied;

    [ObservableProperty]
    private bool _showLicensePrefixCopied;

    /// <summary>
    /// One source per copied panel so that a new copy can cancel the pending auto-hide of the
    /// previous one.
    /// </summary>
    private CancellationTokenSource? _copiedDismissCts;
    private CancellationTokenSource? _licenseCopiedDismissCts;

    /// <summary>Device id without the internal <c>dev_</c> prefix for display.</summary>
    public string DeviceIdDisplay
    {
        get
        {
            // Example: "dev_a1b2" becomes "INS_A1B2"; an id without the prefix is only
            // upper-cased, and an empty id shows nothing.
            if (string.IsNullOrEmpty(DeviceId)) return string.Empty;
            var display = DeviceId.StartsWith("dev_", StringComparison.OrdinalIgnoreCase)
                ? "ins_" + DeviceId[4..]
                : DeviceId;
            return display.ToUpperInvariant();
        }
    }

    /// <summary>Localized display text for the current tier.</summary>
    public string TierDisplay => EffectiveTier?.ToLowerInvariant() switch
    {
        "pro"       => _loc.GetString("settings.account.tier.pro"),
        "perpetual" => _loc.GetString("settings.account.tier.perpetual"),
        _           => _loc.GetString("settings.account.tier.free")
    };

    /// <summary>Display-friendly form of the activated license prefix.</summary>
    public string LicenseKeyDisplay
    {
        get
        {
            if (!string.IsNullOrEmpty(ActivatedLicensePrefix))
            {
                return ActivatedLicensePrefix + "-••••";
            }
            return string.Empty;
        }
    }

    /// <summary>Trial seconds formatted as mm:ss (remaining).</summary>
    public string TrialRemainingFormatted
    {
        get
        {
            // Clamped at zero so overuse never shows negative time. Example: limit 300, used 125.5
            // leaves 174.5 seconds, which is 2 whole minutes and 54 seconds, shown as "02:54".
            var remaining = Math.Max(0m, TrialAudioSecondsLimit - TrialAudioSecondsUsed);
            var mins = (int)(remaining / 60m);
            var secs = (int)(remaining % 60m);
            return $"{mins:D2}:{secs:D2}";
        }
    }

    /// <summary>Trial progress as a 0–100 value (remaining portion for ProgressBar).</summary>
    public double TrialProgressPercent
    {
        get
        {
            // A zero or negative limit would divide by zero in decimal, so it is reported as an
            // empty bar.
            if (TrialAudioSecondsLimit <= 0m) return 0d;
            // Example: used 75 of 300 gives 100 - 25 = 75; used 400 of 300 gives -33.3, which the
            // clamp turns into 0.
            var remaining = 100d - (double)(TrialAudioSecondsUsed / TrialAudioSecondsLimit) * 100d;
            return Math.Max(0d, remaining);
        }
    }

    public AccountSettingsViewModel(
        IPlatformAuthService platformAuthService,
        ISettingsService settingsService,
        IDiagnosticReportCollector diagnosticReportCollector,
        IDiagnosticReportSender diagnosticReportSender,
        ILocalizationService loc,
        ILogger<AccountSettingsViewModel> logger,
        ICloudSyncController cloudSyncController,
        IPrivateSyncCoordinator privateSyncCoordinator,
        PrivateSyncSectionViewModel privateSync,
        IDictationDiagnosticRunner? diagnosticRunner = null)
    {
        _platformAuthService = platformAuthService;
        _settingsService = settingsService;
        _diagnosticReportCollector = diagnosticReportCollector;
        _diagnosticReportSender = diagnosticReportSender;
        _loc = loc;
        _logger = logger;
        _diagnosticRunner = diagnosticRunner;
        _cloudSyncController = cloudSyncController;
        PrivateSync = privateSync;

        // SyncStatus is created and owned here, which is why Dispose disposes it; updates from the
        // controller are posted to the Avalonia UI thread before they touch bindable state.
        SyncStatus = new CloudSyncStatusViewModel(
            cloudSyncController,
            loc,
            // Marshal observable updates onto the UI thread.
            dispatch: action => Dispatcher.UIThread.Post(action),
            null,
            privateSyncCoordinator);
    }

    [RelayCommand]
    private async Task ForceSyncAsync()
    {
        // Ignores repeated clicks while a sync is still in progress; the flag is cleared in
        // finally even if the controller throws.
        if (IsForceSyncing) return;
        IsForceSyncing = true;
        try
        {
            var result = await _cloudSyncController.ForceSyncAllAsync(reason: "user");
            switch (result)
            {
                // Anything other than Completed or NotRunning, including outcomes added later, is
                // reported as a failure.
                // A cycle that ran and failed is still Ran: its outcome is in the controller's status.
                case ForceSyncOutcome.Ran when _cloudSyncController.Status is { LastSuccessUtc: { } done } status && done == status.LastAttemptUtc:
                    ShowSuccessToast(_loc.GetString("settings.account.sync.forceSyncDone"));
                    break;
                // A run that happened while the controller reports Disabled is shown with the same
                // not-running message as NotRunning.
                case ForceSyncOutcome.Ran when _cloudSyncController.Status.State == CloudSyncState.Disabled:
                case ForceSyncOutcome.NotRunning:
                    ShowErrorToast(_loc.GetString("settings.account.sync.forceSyncNotRunning"));
                    break;
                default:
                    ShowErrorToast(_loc.GetString("settings.account.sync.forceSyncFailed"));
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Force Sync failed");
            ShowErrorToast(_loc.GetString("settings.account.sync.forceSyncFailed"));
        }
        finally
        {
            IsForceSyncing = false;
        }
    }

    /// <summary>
    /// Only the subview created in the constructor is disposed; the injected PrivateSync view model
    /// is not disposed here.
    /// </summary>
    public void Dispose()
    {
        SyncStatus.Dispose();
    }

    [RelayCommand]
    private async Task SendDiagnosticReportAsync()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Prefers an open SettingsWindow as dialog owner and falls back to the main window;
        // without either there is nothing to attach the dialog to.
        var owner = lifetime?.Windows.OfType<SettingsWindow>().FirstOrDefault()
            ?? lifetime?.MainWindow;
        if (owner is null || _diagnosticRunner is null) return;

        // Read the wake-word setting from disk and pass it to the diagnostic dialog.
        var wakeWordEnabled = _settingsService.LoadSync().WakeWord.Enabled;

        await DiagnosticReportDialog.ShowAsync(
            owner,
            _diagnosticReportCollector,
            _diagnosticReportSender,
            _diagnosticRunner,
            wakeWordEnabled);
    }

    /// <summary>Loads settings from disk and updates view state.</summary>
    public async Task LoadAsync()
    {
        // The first pass uses only local state, so the tab fills in at once before any network
        // call.
        var settings = _settingsService.LoadSync();

        IsConnected = !string.IsNullOrEmpty(settings.PlatformAccount?.UserId);
        IsAuthenticated = settings.PlatformAccount?.IsAuthenticated ?? false;
        AccountUserId = settings.PlatformAccount?.UserId ?? "";
        AccountEmail = settings.PlatformAccount?.Email ?? "";
        AccountDisplayName = settings.PlatformAccount?.DisplayName ?? "";
        // Both AccountTier and DeviceTier start from the stored account Tier, defaulting to "free"
        // when no account is stored.
        AccountTier = settings.PlatformAccount?.Tier ?? "free";
        DeviceId = settings.PlatformAccount?.RegisteredDeviceId ?? "";
        DeviceTier = settings.PlatformAccount?.Tier ?? "free";
        RefreshRecoveryNotice();
        CloudSyncEnabled = settings.CloudSyncEnabled;
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        LicenseMessage = string.Empty;
        // Exact, case-sensitive comparison; any other tier source counts as not license-activated.
        IsLicenseActivated = settings.PlatformAccount?.TierSource == "license";
        ActivatedLicensePrefix = settings.PlatformAccount?.ActiveLicenseKeyPrefix ?? string.Empty;
        UpdateEffectiveTier();

        // Refresh account state from server to get current tokens/tier
        bool hasActiveSub = false;
        // The server sync runs only when a user id is stored; a null result keeps the local values
        // shown above.
        if (IsConnected)
        {
            var syncResult = await _platformAuthService.SyncAccountAsync();
            if (syncResult is not null)
            {
                // Re-read local state after sync — SyncAccountAsync persisted
                // updated tier/tokens/email to disk.
                var refreshed = _settingsService.LoadSync();
                // Each field falls back to its current value, so a refreshed account missing a
                // field does not blank it.
                AccountTier = refreshed.PlatformAccount?.Tier ?? AccountTier;
                AccountEmail = refreshed.PlatformAccount?.Email ?? AccountEmail;
                AccountDisplayName = refreshed.PlatformAccount?.DisplayName ?? AccountDisplayName;
                hasActiveSub = refreshed.PlatformAccount?.HasActiveSubscription ?? false;
                UpdateEffectiveTier();
            }
        }

        // Runs even when not connected; hasActiveSub stays false unless the sync succeeded and
        // reported an active subscription.
        await RefreshPlanStateAsync(hasActiveSub);

        // Private sync data is loaded only for an authenticated account, after the plan state is
        // settled.
        if (IsAuthenticated)
        {
            await PrivateSync.LoadAsync();
        }
    }

    /// <summary>
    /// Fetches fresh trial status from the server and updates the UI state.
    /// Called on window open (via LoadAsync) and after sign-in.
    /// When the fetch returns nothing, the trial counters keep their previous values.
    /// </summary>
    private async Task RefreshPlanStateAsync(bool hasActiveSub = false)
    {
        var trialResult = await _platformAuthService.GetTrialStatusAsync();
        if (trialResult is not null)
        {
            TrialAudioSecondsUsed = trialResult.AudioSecondsUsed;
            TrialAudioSecondsLimit = trialResult.AudioSecondsLimit;
            TrialEndReason = trialResult.TrialEndReason ?? string.Empty;
        }

        // Resolve user-facing plan state via the shared resolver.
        var planState = PlanDisplayResolver.Resolve(
            _settingsService.LoadSync().PlatformAccount,
            trialResult);

        IsTrialActive = planState.IsTrialActive;
        IsTrialExpired = planState.IsTrialEnded;
        EffectiveTier = planState.EffectiveTier;
        // Unlike UpdateEffectiveTier, this also suppresses the upgrade offer when an active
        // subscription was reported.
        IsUpgradeEligible = (EffectiveTier is "free" or "expired") && !IsTrialActive && !hasActiveSub;
    }

    /// <summary>Re-reads account state from disk.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reentrancy guard so overlapping refreshes cannot interleave LoadAsync calls.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            await LoadAsync();
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        IsLoading = true;
        // Disables the sign-in command right away so a second browser flow cannot start during
        // this one.
        SignInCommand.NotifyCanExecuteChanged();

        // Safety timeout: reset IsLoading after 10 seconds so the user is never
        // permanently stuck if the auth task silently hangs.
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ =>
        {
            IsLoading = false;
            SignInCommand.NotifyCanExecuteChanged();
        }, TaskScheduler.FromCurrentSynchronizationContext());

        try
        {
            var result = await _platformAuthService.SignInAsync();
            if (result.Success)
            {
                _logger.LogInformation("Browser sign-in completed, userId={UserId}", result.UserId);
                // State is taken straight from the sign-in result rather than reloaded from disk.
                IsConnected = true;
                IsAuthenticated = true;
                AccountUserId = result.UserId ?? "";
                AccountEmail = result.Email ?? "";
                AccountDisplayName = result.DisplayName ?? "";
                AccountTier = result.Tier ?? "free";
                UpdateEffectiveTier();
                // Called without the subscription flag, so upgrade eligibility here depends only
                // on tier and trial state.
                await RefreshPlanStateAsync();
                RefreshRecoveryNotice();
                SuccessMessage = _loc.GetString("settings.account.msg.signedIn");
            }
            else
            {
                // A service-supplied error message takes priority over the generic localized one.
                ErrorMessage = result.ErrorMessage ?? _loc.GetString("settings.account.msg.signInFailed");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during browser sign-in");
            ErrorMessage = _loc.GetString("settings.account.msg.unexpected");
        }
        finally
        {
            IsLoading = false;
            SignInCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanSignIn() => !IsLoading;

    [RelayCommand]
    private async Task SignOutAsync()
    {
        await _platformAuthService.SignOutAsync();
        // Settings are read after the sign-out call so the values below reflect what the service
        // left persisted.
        var settings = await _settingsService.LoadAsync();
        var isDeviceRegistered = settings.PlatformAccount?.IsDeviceRegistered ?? false;

        // Update all properties in-memory directly instead of reloading from disk.
        IsConnected = isDeviceRegistered;
        IsAuthenticated = false;
        AccountEmail = string.Empty;
        AccountDisplayName = string.Empty;
        AccountUserId = settings.PlatformAccount?.UserId ?? string.Empty;
        AccountTier = settings.PlatformAccount?.Tier ?? "free";
        // Uses the stored device tier when present, otherwise mirrors the account tier just read.
        DeviceTier = settings.PlatformAccount?.DeviceTier ?? AccountTier;
        UpdateEffectiveTier();
        // Recomputed with hasActiveSub at its default of false, since the account is now signed
        // out.
        await RefreshPlanStateAsync();
        SuccessMessage = string.Empty;
        ErrorMessage = string.Empty;
        _logger.LogInformation("Signed out from platform account");
    }

    [RelayCommand(CanExecute = nameof(CanActivateLicense))]
    private async Task ActivateLicenseAsync()
    {
        // Setting the busy flag before notifying makes CanActivateLicense and CanRemoveLicense
        // both report false during the call.
        IsActivatingLicense = true;
        LicenseMessage = string.Empty;
        IsLicenseError = false;
        ActivateLicenseCommand.NotifyCanExecuteChanged();

        try
        {
            var settings = _settingsService.LoadSync();
            var deviceId = settings.PlatformAccount?.RegisteredDeviceId;

            // Without a device API key, reclaim the device together with the license;
            // otherwise activate the license on the registered device.
            LicenseActivationResult result;
            // Order matters: the missing API key case is checked first, so a reclaim can run even
            // when no device id is stored.
            if (string.IsNullOrEmpty(settings.PlatformAccount?.DeviceApiKey))
            {
                result = await _platformAuthService.ReclaimDeviceWithLicenseAsync(LicenseKey.Trim());
            }
            else if (string.IsNullOrEmpty(deviceId))
            {
                // Without a registered device id there is nothing to activate against, so a failed
                // result is built locally and no server call is made.
                result = new LicenseActivationResult(false, Tier: null, ErrorMessage: _loc.GetString("settings.account.msg.deviceNotRegistered"));
            }
            else
            {
                result = await _platformAuthService.ActivateLicenseAsync(deviceId, LicenseKey.Trim());
            }

            if (result.Success)
            {
                // A successful result without a tier is treated as "perpetual".
                DeviceTier = result.Tier ?? "perpetual";
                UpdateEffectiveTier();
                // The typed key is cleared only on success; on failure it stays so the user can
                // correct it.
                LicenseKey = string.Empty;
                LicenseMessage = string.Empty;
                IsLicenseError = false;

                // Re-read settings from disk to pick up cloud authoritative prefix
                var updatedSettings = _settingsService.LoadSync();
                IsLicenseActivated = true;
                ActivatedLicensePrefix = updatedSettings.PlatformAccount?.ActiveLicenseKeyPrefix ?? string.Empty;

                RefreshRecoveryNotice();

                _logger.LogInformation("License activated, tier={Tier}", result.Tier);
            }
            else
            {
                LicenseMessage = result.ErrorMessage ?? _loc.GetString("settings.account.msg.invalidLicense");
                IsLicenseError = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License activation failed");
            LicenseMessage = _loc.GetString("settings.account.msg.genericError");
            IsLicenseError = true;
        }
        finally
        {
            IsActivatingLicense = false;
            ActivateLicenseCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Requires a non-whitespace key and that no activation or removal is running.
    /// </summary>
    private bool CanActivateLicense() => !IsActivatingLicense && !IsRemovingLicense && !string.IsNullOrWhiteSpace(LicenseKey);

    [RelayCommand(CanExecute = nameof(CanRemoveLicense))]
    private async Task RemoveLicenseAsync()
    {
        // Confirmation dialog before removing license tier
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Only a SettingsWindow is used as owner; when none is open the confirmation is skipped
        // and removal continues.
        var owner = lifetime?.Windows.OfType<SettingsWindow>().FirstOrDefault();
        if (owner is not null)
        {
            var confirmed = await ConfirmationDialog.ShowAsync(
                owner,
                _loc.GetString("settings.account.removeDialog.title"),
                _loc.GetString("settings.account.removeDialog.message"),
                _loc.GetString("settings.account.removeDialog.confirm"),
                isDestructive: true,
                _loc.GetString("common.cancel"),
                null,
                null,
                "REMOVE");
            // Cancelling the dialog returns before any busy flag is set, so no state changes.
            if (!confirmed) return;
        }

        IsRemovingLicense = true;
        LicenseMessage = string.Empty;
        IsLicenseError = false;
        // Both commands are re-evaluated because each CanExecute checks the other's busy flag.
        RemoveLicenseCommand.NotifyCanExecuteChanged();
        ActivateLicenseCommand.NotifyCanExecuteChanged();

        try
        {
            var settings = _settingsService.LoadSync();
            var deviceId = settings.PlatformAccount?.RegisteredDeviceId;

            // This early return still passes through finally, which clears the busy flag and
            // re-enables the commands.
            if (string.IsNullOrEmpty(deviceId))
            {
                LicenseMessage = _loc.GetString("settings.account.msg.deviceNotRegistered");
                IsLicenseError = true;
                return;
            }

            var result = await _platformAuthService.DeactivateLicenseAsync(deviceId);

            if (result.Success)
            {
                IsLicenseActivated = false;
                ActivatedLicensePrefix = string.Empty;
                LicenseMessage = string.Empty;
                IsLicenseError = false;

                // Server returned "free" for both fields — trust it unconditionally
                AccountTier = "free";
                DeviceTier = "free";
                // Both tiers are "free" here, so the effective tier becomes "free" and the upgrade
                // offer can appear.
                UpdateEffectiveTier();

                _logger.LogInformation("License removed from device {DeviceId}", deviceId);
            }
            else
            {
                LicenseMessage = result.ErrorMessage ?? _loc.GetString("settings.account.msg.removeFailed");
                IsLicenseError = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License removal failed");
            LicenseMessage = _loc.GetString("settings.account.msg.genericError");
            IsLicenseError = true;
        }
        finally
        {
            IsRemovingLicense = false;
            RemoveLicenseCommand.NotifyCanExecuteChanged();
            ActivateLicenseCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Removal is offered only when a license is shown as activated and neither license operation
    /// is running.
    /// </summary>
    private bool CanRemoveLicense() => !IsRemovingLicense && !IsActivatingLicense && IsLicenseActivated;

    /// <summary>
    /// Reads the current persisted state and updates the recovery notice.
    /// Called after each operation that changes the device identity or trigger.
    /// </summary>
    private void RefreshRecoveryNotice()
    {
        // Settings are read fresh each time so the notice matches whatever the last operation
        // persisted.
        var s = _settingsService.LoadSync();
        var hasDeviceApiKey = !string.IsNullOrEmpty(s.PlatformAccount?.DeviceApiKey);
        RecoveryNotice = RecoveryNoticeText.Build(s.PlatformAccount?.PendingRecoveryDeviceId, hasDeviceApiKey, _loc);
    }

    /// <summary>Delegate to copy text to the system clipboard; set by the view code-behind.</summary>
    public Func<string, Task>? CopyToClipboard { get; set; }

    [RelayCommand]
    private async Task CopyDeviceIdAsync()
    {
        // Does nothing until the view has set the clipboard delegate, or when there is no device
        // id.
        if (CopyToClipboard is not null && !string.IsNullOrEmpty(DeviceId))
        {
            // Copies the display form with the "ins_" prefix and upper case, matching what the
            // user sees.
            await CopyToClipboard(DeviceIdDisplay);

            // Cancelling the previous timer makes its pending delay throw, so an older copy cannot
            // hide the panel shown for this one.
            _copiedDismissCts?.Cancel();
            _copiedDismissCts = new CancellationTokenSource();
            ShowDeviceIdCopied = true;
            try
            {
                // The panel hides after five seconds unless another copy restarts the timer.
                await Task.Delay(5000, _copiedDismissCts.Token);
                ShowDeviceIdCopied = false;
            }
            catch (TaskCanceledException)
            {
                // Dismissed by a new copy — timer reset, leave panel visible
            }
        }
    }

    [RelayCommand]
    private async Task CopyLicensePrefixAsync()
    {
        if (CopyToClipboard is not null && !string.IsNullOrEmpty(ActivatedLicensePrefix))
        {
            await CopyToClipboard(ActivatedLicensePrefix);

            // Same restart pattern as the device id panel, with its own source so the two panels
            // time out independently.
            _licenseCopiedDismissCts?.Cancel();
            _licenseCopiedDismissCts = new CancellationTokenSource();
            ShowLicensePrefixCopied = true;
            try
            {
                await Task.Delay(5000, _licenseCopiedDismissCts.Token);
                ShowLicensePrefixCopied = false;
            }
            catch (TaskCanceledException)
            {
                // Dismissed by a new copy — timer reset, leave panel visible
            }
        }
    }

    [RelayCommand]
    private void Upgrade()
    {
        // Opens the pricing page with shell execute so the system's default browser handles it.
        Process.Start(new ProcessStartInfo("https://product.example/pricing") { UseShellExecute = true });
    }

    /// <summary>
    /// Picks whichever of AccountTier and DeviceTier ranks higher, with ties going to the account
    /// tier. Example: account "free" (1) and device "perpetual" (2) gives "perpetual".
    /// </summary>
    private void UpdateEffectiveTier()
    {
        var accountRank = TierRank(AccountTier);
        var deviceRank = TierRank(DeviceTier);
        EffectiveTier = accountRank >= deviceRank ? AccountTier : DeviceTier;
        // Fallback: if effective tier evaluates to empty/null (e.g. both tiers unknown),
        // default to "free" so the UI never shows a blank state.
        if (string.IsNullOrEmpty(EffectiveTier))
            EffectiveTier = "free";
        // Eligible only for "free" or "expired" while no trial is active; the pattern binds before
        // the && so both conditions must hold.
        IsUpgradeEligible = EffectiveTier is "free" or "expired" && !IsTrialActive;
    }

    /// <summary>
    /// Unknown or null tiers rank 0, the same as "expired", so any recognised paid or free tier
    /// outranks them.
    /// </summary>
    private static int TierRank(string? tier) => tier?.ToLowerInvariant() switch
    {
        "pro" => 3,
        "perpetual" => 2,
        "free" => 1,
        "expired" => 0,
        _ => 0
    };

    /// <summary>
    /// Persist the cloud sync toggle immediately when the switch changes,
    /// so state survives window close without requiring Save.
    /// </summary>
    async partial void OnCloudSyncEnabledChanged(bool value)
    {
        // The private sync subview is updated before saving, so it follows the switch even if the
        // save fails.
        PrivateSync.IsCloudSyncEnabled = value;
        try
        {
            // Because this runs on every change, the assignment in LoadAsync also saves when the
            // loaded value differs from the current one.
            var settings = await _settingsService.LoadAsync();
            settings.CloudSyncEnabled = value;
            await _settingsService.SaveAsync(settings, nameof(AccountSettingsViewModel), SettingsChangeKind.CloudSync, nameof(OnCloudSyncEnabledChanged));
            _logger.LogInformation("Cloud sync {State}", value ? "enabled" : "disabled");
        }
        catch (Exception ex)
        {
            // async void hook: errors are logged here because nothing awaits this method to
            // observe them.
            _logger.LogError(ex, "Failed to save cloud sync setting");
        }
    }

    /// <summary>
    /// These hooks raise change notifications for computed properties and re-evaluate command
    /// availability when the values they depend on change.
    /// </summary>
    partial void OnAccountEmailChanged(string value) => OnPropertyChanged(nameof(AccountInitials));
    partial void OnAccountDisplayNameChanged(string value) => OnPropertyChanged(nameof(AccountInitials));
    partial void OnDeviceIdChanged(string value) => OnPropertyChanged(nameof(DeviceIdDisplay));
    partial void OnEffectiveTierChanged(string value) => OnPropertyChanged(nameof(TierDisplay));
    partial void OnLicenseKeyChanged(string value) => ActivateLicenseCommand.NotifyCanExecuteChanged();
    partial void OnIsLicenseActivatedChanged(bool value) => RemoveLicenseCommand.NotifyCanExecuteChanged();
    partial void OnActivatedLicensePrefixChanged(string value) => OnPropertyChanged(nameof(LicenseKeyDisplay));
    partial void OnIsLoadingChanged(bool value) => SignInCommand.NotifyCanExecuteChanged();
    /// <summary>
    /// Both trial counters feed the remaining time and the progress bar, so each change notifies
    /// both.
    /// </summary>
    partial void OnTrialAudioSecondsUsedChanged(decimal value)
    {
        OnPropertyChanged(nameof(TrialRemainingFormatted));
        OnPropertyChanged(nameof(TrialProgressPercent));
    }
    partial void OnTrialAudioSecondsLimitChanged(decimal value)
    {
        OnPropertyChanged(nameof(TrialRemainingFormatted));
        OnPropertyChanged(nameof(TrialProgressPercent));
    }
}
