/*
 * Checks and requests microphone, accessibility and screen-recording permissions, and opens the
 * sound settings.
 */
using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.Abstractions.SystemIntegration;

public interface IPermissionCheckService
{
    Task<bool> HasAccessibilityPermissionAsync();
    Task<bool> HasMicrophonePermissionAsync();
    Task RequestAccessibilityPermissionAsync();
    Task RequestMicrophonePermissionAsync();
    /// <summary>
    /// Unlike the bool checks, these return a PermissionStatus value from the Diagnostics
    /// namespace.
    /// </summary>
    Task<PermissionStatus> GetMicrophonePermissionStatusAsync();
    Task<PermissionStatus> GetAccessibilityPermissionStatusAsync();

    /// <summary>
    /// Screen-recording permission, the live-preview display-capture precondition.
    /// </summary>
    Task<bool> HasScreenRecordingPermissionAsync();

    Task RequestScreenRecordingPermissionAsync();
    Task OpenSoundSettingsAsync();
}
