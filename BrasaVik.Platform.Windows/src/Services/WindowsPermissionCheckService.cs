using System.Diagnostics;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Win32;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IPermissionCheckService"/>. Windows has no accessibility or
/// screen-recording grant for desktop apps; the microphone is gated by the privacy switches in
/// Settings, read from the capability consent store.
/// </summary>
public class WindowsPermissionCheckService : IPermissionCheckService
{
    private const string MicrophoneConsent = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    public Task<bool> HasAccessibilityPermissionAsync() => Task.FromResult(true);

    public async Task<bool> HasMicrophonePermissionAsync() => await GetMicrophonePermissionStatusAsync() != PermissionStatus.Denied;

    public Task RequestAccessibilityPermissionAsync() => Task.CompletedTask;

    public Task RequestMicrophonePermissionAsync() => OpenSettings("ms-settings:privacy-microphone");

    public Task<PermissionStatus> GetMicrophonePermissionStatusAsync()
    {
        // The machine-wide switch wins over the per-user one; desktop apps share the "NonPackaged" entry.
        var denied = new[] { Registry.LocalMachine, Registry.CurrentUser }
            .Any(root => IsDenied(root, MicrophoneConsent) || IsDenied(root, MicrophoneConsent + @"\NonPackaged"));
        return Task.FromResult(denied ? PermissionStatus.Denied : PermissionStatus.Authorized);
    }

    public Task<PermissionStatus> GetAccessibilityPermissionStatusAsync() => Task.FromResult(PermissionStatus.Authorized);

    public Task<bool> HasScreenRecordingPermissionAsync() => Task.FromResult(true);

    public Task RequestScreenRecordingPermissionAsync() => Task.CompletedTask;

    public Task OpenSoundSettingsAsync() => OpenSettings("ms-settings:sound");

    private static bool IsDenied(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
    }

    private static Task OpenSettings(string uri)
    {
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }
}
