/*
 * Decides whether the recovery notice is owed for the pending device and which device id to
 * remember as shown.
 */
namespace BrasaVik.Core.Services;

public static class RecoveryNoticePolicy
{
    public static bool ShouldShow(string? pendingRecoveryDeviceId, string? noticeShownForDeviceId)
        => !string.IsNullOrEmpty(pendingRecoveryDeviceId)
           && !string.Equals(pendingRecoveryDeviceId, noticeShownForDeviceId, StringComparison.Ordinal);

    public static async Task<string?> ShowOnceAsync(
        string? pendingRecoveryDeviceId,
        string? noticeShownForDeviceId,
        Func<Task<bool>> show)
    {
        if (!ShouldShow(pendingRecoveryDeviceId, noticeShownForDeviceId)) return noticeShownForDeviceId;

        // The pending id is recorded only when show reports true, so a dismissed or failed display
        // is offered again.
        return await show().ConfigureAwait(false)
            ? pendingRecoveryDeviceId
            : noticeShownForDeviceId;
    }
}
