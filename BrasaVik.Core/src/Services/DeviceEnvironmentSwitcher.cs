using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Per-environment device-credential switch orchestration (AP-7 US-007):
/// replaces the v0.8.125-129 single-credential ownership with
/// retain-per-environment — switching back to an environment whose keyring
/// still holds a valid credential restores it (no re-pairing, OUTCOMES A5/B3)
/// instead of wiping the saved value (docs/ap7/DECISIONS.md D-007–D-009).
/// </summary>
/// <remarks>
/// <para>
/// The one switch-lifecycle rule: NEVER destroy the outgoing environment's
/// value — the per-environment secure-store slot retains it. Pure mutation on
/// the in-memory <see cref="AppSettings"/>, applied BEFORE the caller's save
/// wherever RequestEnvironmentChange already holds the settings draft
/// (D-018/D-020). No cross-component call: the caller owns the save and the
/// pending-pairing state.
/// </para>
/// <para>
/// Game-critical timing: nothing here blocks the recording/injection path —
/// user-initiated, off the hot path.
/// </para>
/// </remarks>
public sealed class DeviceEnvironmentSwitcher : IDeviceEnvironmentSwitcher
{
    private readonly IDeviceCredentialStore _deviceCredentialStore;
    private readonly ILogger<DeviceEnvironmentSwitcher> _logger;

    public DeviceEnvironmentSwitcher(IDeviceCredentialStore deviceCredentialStore, ILogger<DeviceEnvironmentSwitcher> logger)
    {
        _deviceCredentialStore = deviceCredentialStore;
        _logger = logger;
    }

    /// <summary>
    /// Resolves a raw ApiEnvironment settings label (or empty) to the effective
    /// environment name used by the device-credential store (US-003).
    /// </summary>
    /// <param name="settingsLabel">The raw settings label, or empty/null for production.</param>
    public static string ResolveEffectiveEnvironmentName(string? settingsLabel) =>
        BrasaVik.Core.Configuration.ApiEnvironmentConfig.Resolve(settingsLabel).ToString().ToLowerInvariant();

    /// <summary>
    /// Restores a retained device credential's trusted registration fields
    /// (D-009, US-007 SWITCH-2). Only DeviceApiKey + registration fields are
    /// held in the retained record; trust metadata (primary email, tier) is
    /// left untouched.
    /// </summary>
    /// <param name="account">The account to populate.</param>
    /// <param name="record">The retained credential record.</param>
    public static void RestoreDeviceCredential(PlatformAccountSettings account, DeviceCredentialRecord record)
    {
        account.DeviceApiKey = record.DeviceApiKey;
        account.RegisteredDeviceId = record.RegisteredDeviceId;
        account.DeviceFingerprint = record.DeviceFingerprint;
        account.InstallSalt = record.InstallSalt;
        // A restored record always counts as registered; the flag is not read from the record.
        account.IsDeviceRegistered = true;
        account.DeviceCredentialEnvironment = record.Environment;
    }

    public async Task<DeviceEnvironmentSwitchOutcome> ApplyEnvironmentChangeAsync(AppSettings settings, string newEnvironment)
    {
        // The caller guarantees settings.PlatformAccount is non-null
        // (DraftSettings always seeds a copy); ?? exists only for compile-time
        // null safety, never a swallowed failure.
        var sourceAccount = settings.PlatformAccount ?? new PlatformAccountSettings();
        var effectiveEnvironment = ResolveEffectiveEnvironmentName(newEnvironment);

        // The lookup runs before the copy below, so a deferred switch leaves settings entirely
        // unmodified.
        var lookup = await _deviceCredentialStore.LoadAsync(effectiveEnvironment).ConfigureAwait(false);
        if (lookup.Status == DeviceCredentialLookupStatus.Unavailable)
        {
            // Fail loud (US-003): Unavailable is deliberately NOT collapsed into
            // NotFound – a silent fresh-pair here could be a needless re-pairing
            // and must be distinguishable from "no credential stored".
            _logger.LogWarning(
                "Retained device credential store is unavailable for environment {Environment} — deferring the environment transition",
                effectiveEnvironment);
            return DeviceEnvironmentSwitchOutcome.Unavailable;
        }

        // US-007 reconciliation (AP-7C2 US-007): a pending-recovery rejection is
        // resolved against the credential retained for the environment it was
        // inferred from BEFORE this transition clears or restores any device
        // fields. Resolution failing leaves the credential untouched and the
        // rejection pending for the next attempt.
        if (!string.IsNullOrEmpty(sourceAccount.PendingRejectedDeviceApiKey)
            && string.Equals(
                sourceAccount.PendingRejectedDeviceCredentialEnvironment,
                effectiveEnvironment,
                StringComparison.OrdinalIgnoreCase))
        {
            var rejectionSave = await _deviceCredentialStore
                .MarkRejectedAsync(effectiveEnvironment, sourceAccount.PendingRejectedDeviceApiKey!)
                .ConfigureAwait(false);
            if (rejectionSave != DeviceCredentialSaveResult.Saved)
            {
                _logger.LogWarning(
                    "The pending rejection for environment {Environment} could not be confirmed — deferring the environment transition",
                    effectiveEnvironment);
                return DeviceEnvironmentSwitchOutcome.Unavailable;
            }

            // The rejected record is now Invalid; reload to see what remains
            // restorable for this environment.
            lookup = await _deviceCredentialStore.LoadAsync(effectiveEnvironment).ConfigureAwait(false);
            if (lookup.Status == DeviceCredentialLookupStatus.Unavailable)
            {
                return DeviceEnvironmentSwitchOutcome.Unavailable;
            }
        }

        // Decision 9 (D-009): a device credential from the departing
        // environment must not survive into the new one.
        var account = Copy(sourceAccount);
        account.ApiEnvironment = newEnvironment;

        // Any pending rejection for this environment was resolved above.
        if (!string.IsNullOrEmpty(account.PendingRejectedDeviceApiKey)
            && string.Equals(
                account.PendingRejectedDeviceCredentialEnvironment,
                effectiveEnvironment,
                StringComparison.OrdinalIgnoreCase))
        {
            account.PendingRejectedDeviceApiKey = null;
            account.PendingRejectedDeviceCredentialEnvironment = null;
        }

        // A user token authenticates the account for the environment that
        // issued it (D-019) — it is cleared + de-authenticated in EVERY switch
        // branch.
        ResetAccountAuthentication(account);

        // Invalid or missing records fall through to a fresh clear; only Valid is restored.
        if (lookup.Record is { State: DeviceCredentialState.Valid, } record)
        {
            // Retained + valid: restore the trusted device credential into the
            // draft account (SWITCH-2, OUTCOMES A5/B3).
            ClearEnvironmentScopedUsageAndLicenseMetadata(account);
            RestoreDeviceCredential(account, record);
            /// <summary>
            /// UserId was emptied by the reset above; it is re-seeded from the device id, or left
            /// empty when that id is null.
            /// </summary>
            account.UserId = record.RegisteredDeviceId ?? string.Empty;
            settings.PlatformAccount = account;
            return DeviceEnvironmentSwitchOutcome.Applied;
        }

        // No restorable credential for this environment: clear the device and
        // account state for a fresh switch.
        ClearForFreshEnvironment(account);
        settings.PlatformAccount = account;
        return DeviceEnvironmentSwitchOutcome.Applied;
    }

    /// <summary>
    /// Any new PlatformAccountSettings property must be added here, or a switch silently drops it.
    /// </summary>
    private static PlatformAccountSettings Copy(PlatformAccountSettings account) => new()
    {
        UserId = account.UserId,
        Email = account.Email,
        DisplayName = account.DisplayName,
        SyncKeyVersion = account.SyncKeyVersion,
        SyncKeyVersionUserId = account.SyncKeyVersionUserId,
        Tier = account.Tier,
        TierSource = account.TierSource,
        HasActiveSubscription = account.HasActiveSubscription,
        ApiEnvironment = account.ApiEnvironment,
        DeviceFingerprint = account.DeviceFingerprint,
        RegisteredDeviceId = account.RegisteredDeviceId,
        IsDeviceRegistered = account.IsDeviceRegistered,
        IsAuthenticated = account.IsAuthenticated,
        DeviceApiKey = account.DeviceApiKey,
        DeviceCredentialEnvironment = account.DeviceCredentialEnvironment,
        PendingRejectedDeviceApiKey = account.PendingRejectedDeviceApiKey,
        PendingRejectedDeviceCredentialEnvironment = account.PendingRejectedDeviceCredentialEnvironment,
        InstallSalt = account.InstallSalt,
        RecoveryPendingSince = account.RecoveryPendingSince,
        PendingRecoveryDeviceId = account.PendingRecoveryDeviceId,
        RecoveryNoticeShownForDeviceId = account.RecoveryNoticeShownForDeviceId,
        AccountApiKey = account.AccountApiKey,
        AccountCredentialEnvironment = account.AccountCredentialEnvironment,
        DeviceTier = account.DeviceTier,
        DeviceTierActive = account.DeviceTierActive,
        ActiveLicenseKeyPrefix = account.ActiveLicenseKeyPrefix,
        TrialAudioSecondsUsed = account.TrialAudioSecondsUsed,
        OldestUnsyncedAt = account.OldestUnsyncedAt,
    };

    /// <summary>
    /// Clears EVERY authentication credential and the server trust metadata
    /// derived from it, in one canonical sequence. The account token is
    /// environment-scoped (D-019), so leaving or changing environment always
    /// drops it; the email/display name clear too — they are server-authored
    /// account attributes that can never honestly accompany an account-less
    /// credential state. Deliberately distinct from
    /// <see cref="ClearForFreshEnvironment"/>: the usage/license metadata there
    /// is preserved here.
    /// </summary>
    /// <param name="account">The account to reset.</param>
    public static void ResetAccountAuthentication(PlatformAccountSettings account)
    {
        account.AccountApiKey = null;
        account.AccountCredentialEnvironment = null;
        account.IsAuthenticated = false;
        account.UserId = string.Empty;
        account.Email = null;
        account.DisplayName = null;
        // Tier and TierSource go back to "free" rather than null, so readers always see a tier
        // value.
        account.Tier = "free";
        account.TierSource = "free";
        account.HasActiveSubscription = false;
        account.DeviceTier = null;
        account.DeviceTierActive = false;

        // Recovery timeline has no environment qualifier — clear it in the
        // canonical reset.
        account.RecoveryPendingSince = null;
        account.PendingRecoveryDeviceId = null;
        account.RecoveryNoticeShownForDeviceId = null;
    }

    /// <summary>
    /// Clears the device + account authentication state for a transition with
    /// no trustworthy same-environment restore — fresh pair, or logout
    /// (SWITCH-4/5, OUTCOMES B4/D1).
    /// </summary>
    /// <param name="account">The account to clear.</param>
    public static void ClearForFreshEnvironment(PlatformAccountSettings account)
    {
        // InstallSalt is not cleared here and survives the switch.
        account.IsDeviceRegistered = false;
        account.DeviceApiKey = null;
        account.DeviceCredentialEnvironment = null;
        account.RegisteredDeviceId = null;
        account.DeviceFingerprint = null;
        ResetAccountAuthentication(account);

        // Tier/license metadata is an ENVIRONMENT-SCOPED capability claim — the
        // clock anchor and license prefix from the departed environment must not
        // survive into the new one.
        ClearEnvironmentScopedUsageAndLicenseMetadata(account);
    }

    private static void ClearEnvironmentScopedUsageAndLicenseMetadata(PlatformAccountSettings account)
    {
        account.ActiveLicenseKeyPrefix = null;
        // Unlike ResetAccountAuthentication, this drops usage counters; the restore path calls it
        // too, so the departing environment's trial usage never carries over.
        account.TrialAudioSecondsUsed = 0;
        account.OldestUnsyncedAt = null;
    }
}
