using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.ViewModels;

/// <summary>
/// Localised user-facing copy for the Personal Sync privacy authority (session unlock and
/// enable/disable conversion), so every surface reports the same outcome with the same wording.
/// Only fixed catalog strings — never an engine-supplied reason, which may carry
/// user/network-derived text.
/// </summary>
public static class PrivateSyncMessages
{
    /// <summary>Message for a session unlock outcome. Success is the neutral <c>unlock.success</c> line.</summary>
    public static string ForUnlockResult(UnlockResult result, ILocalizationService loc)
    {
        // The result is not checked, so any value outside the named cases gets the generic
        // unavailable line.
        ArgumentNullException.ThrowIfNull(loc);
        // IncompatibleEnvelope has no own line here and falls to the unavailable text, though
        // IsRetryable treats it as retryable.
        return result switch
        {
            UnlockResult.Success => loc.GetString("settings.account.privateSync.unlock.success"),
            UnlockResult.WrongKey => loc.GetString("settings.account.privateSync.unlock.wrongKey"),
            UnlockResult.MalformedKey => loc.GetString("settings.account.privateSync.unlock.malformed"),
            UnlockResult.NoEscrowedKey => loc.GetString("settings.account.privateSync.unlock.noKey"),
            UnlockResult.LegacyPasswordWrapped => loc.GetString("settings.account.privateSync.unlock.legacyPassword"),
            _ => loc.GetString("settings.account.privateSync.unlock.unavailable"),
        };
    }

    /// <summary>
    /// Whether a failed unlock is worth retrying with another key: wrong-key, malformed and
    /// recognised-but-incompatible envelopes. NoKey, LegacyPasswordKey and Unavailable need a prior
    /// step, and Success isn't a failure.
    /// </summary>
    public static bool IsRetryable(UnlockResult result) =>
        result is UnlockResult.WrongKey or UnlockResult.MalformedKey or UnlockResult.IncompatibleEnvelope;

    /// <summary>
    /// Message for a Personal Sync enable/disable conversion outcome. A successful commit reads
    /// "Personal Sync enabled/disabled"; the session-not-elevated refusal has its own enable/disable line;
    /// cases without a catalog line fall back so the attempt always reports.
    /// </summary>
    public static string ForConversion(PrivateSyncConversionOutcome outcome, bool enabling, ILocalizationService loc)
    {
        // The enabling flag only chooses between lines where the wording differs;
        // AlreadyInTargetState always uses the enabled line.
        ArgumentNullException.ThrowIfNull(loc);
        // Unnamed outcomes fall back to the enable- or disable-failed line, so every attempt
        // yields some message.
        return outcome switch
        {
            PrivateSyncConversionOutcome.Success
                => loc.GetString(enabling ? "settings.account.privateSync.msg.enabled" : "settings.account.privateSync.msg.disabled"),
            PrivateSyncConversionOutcome.AlreadyInTargetState
                => loc.GetString("settings.account.privateSync.msg.alreadyEnabled"),
            PrivateSyncConversionOutcome.SessionNotElevated
                => loc.GetString(enabling ? "settings.account.privateSync.msg.enableRejected" : "settings.account.privateSync.msg.disableRejected"),
            PrivateSyncConversionOutcome.NoAccount
                => loc.GetString("settings.account.privateSync.msg.notSignedIn"),
            PrivateSyncConversionOutcome.CloudSyncOff
                => loc.GetString("settings.account.privateSync.msg.cloudSyncDisabled"),
            PrivateSyncConversionOutcome.DisableNotAuthorized
                => loc.GetString("settings.account.privateSync.msg.disableNotAuthorized"),
            _ => loc.GetString(enabling ? "settings.account.privateSync.msg.enableFailed" : "settings.account.privateSync.msg.disableFailed"),
        };
    }
}
