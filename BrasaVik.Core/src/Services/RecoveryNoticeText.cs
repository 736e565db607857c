/*
 * Picks the localized recovery notice for a pending device, returning null when none is pending;
 * the device id is passed to either string as its argument.
 */
using BrasaVik.Abstractions.Localization;

namespace BrasaVik.Core.Services;

public static class RecoveryNoticeText
{
    public static string? Build(string? pendingRecoveryDeviceId, bool hasDeviceKey, ILocalizationService loc)
    {
        if (string.IsNullOrEmpty(pendingRecoveryDeviceId)) return null;

        return hasDeviceKey
            ? loc.GetString("settings.account.recoveryNotice.rotated", pendingRecoveryDeviceId)
            : loc.GetString("notifications.deviceRecoveryRequired.subtitle", pendingRecoveryDeviceId);
    }
}
