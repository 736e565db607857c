using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// X11 has no per-app permission store: the microphone, synthetic input and screen capture are open to every client,
/// so everything is granted and requests have nothing to ask.
/// </summary>
public class LinuxPermissionCheckService : IPermissionCheckService
{
    public Task<bool> HasAccessibilityPermissionAsync() => Task.FromResult(true);
    public Task<bool> HasMicrophonePermissionAsync() => Task.FromResult(true);
    public Task RequestAccessibilityPermissionAsync() => Task.CompletedTask;
    public Task RequestMicrophonePermissionAsync() => Task.CompletedTask;
    public Task<PermissionStatus> GetMicrophonePermissionStatusAsync() => Task.FromResult(PermissionStatus.Authorized);
    public Task<PermissionStatus> GetAccessibilityPermissionStatusAsync() => Task.FromResult(PermissionStatus.Authorized);
    public Task<bool> HasScreenRecordingPermissionAsync() => Task.FromResult(true);
    public Task RequestScreenRecordingPermissionAsync() => Task.CompletedTask;

    /// <summary>Opens the first sound settings tool that is installed.</summary>
    public Task OpenSoundSettingsAsync()
    {
        if (Cli.Exists("pavucontrol")) _ = Cli.RunAsync("pavucontrol", [], readOutput: false);
        else if (Cli.Exists("gnome-control-center")) _ = Cli.RunAsync("gnome-control-center", ["sound"], readOutput: false);
        return Task.CompletedTask;
    }
}
