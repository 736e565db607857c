using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Context;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.Platform.Linux.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the X11 services. Nothing is resolved here: the method also runs against a container that holds only
    /// logging (the second-instance deep-link path), so every constructor takes only loggers and other registrations.
    /// </summary>
    public static IServiceCollection AddLinuxPlatformServices(this IServiceCollection services)
    {
        services.AddSingleton<IGlobalHotkeyService, X11GlobalHotkeyService>();
        services.AddSingleton<IClipboardService, XclipClipboardService>();
        services.AddSingleton<ITextInjectionService, XdotoolTextInjectionService>();
        services.AddSingleton<IKeystrokeService, XdotoolKeystrokeService>();
        services.AddSingleton<ISecureCredentialStore, LinuxSecureCredentialStore>();
        services.AddSingleton<IPermissionCheckService, LinuxPermissionCheckService>();
        services.AddSingleton<IHotkeyConflictDetector, LinuxHotkeyConflictDetector>();
        services.AddSingleton<IContextHarvester, X11ContextHarvester>();
        // A singleton: capture and restore are separate calls on the same instance.
        services.AddSingleton<IWindowFocusService, X11WindowFocusService>();
        services.AddSingleton<ICursorPositionProvider, X11CursorPositionProvider>();
        services.AddSingleton<ISoundEffectService, PortAudioSoundEffectService>();
        services.AddSingleton<IInstalledAppService, DesktopFileInstalledAppService>();
        services.AddSingleton<IAppManagementService, LinuxAppManagementService>();
        services.AddSingleton<IIdleTimeProvider, XssIdleTimeProvider>();
        services.AddSingleton<ISleepWakeNotifier, LogindSleepWakeNotifier>();
        services.AddSingleton<IDeepLinkHandler, LinuxDeepLinkHandler>();
        services.AddSingleton<ICrashEventProvider, CoredumpCrashEventProvider>();
        services.AddSingleton<IAudioPlatformConfig, LinuxAudioPlatformConfig>();
        services.AddSingleton<IAudioDeviceChangeNotifier, PulseAudioDeviceChangeNotifier>();
        // One pactl-backed instance serves the mixer interfaces, so the ducked level and the last reset are shared.
        services.AddSingleton<PulseAudioMixerService>();
        services.AddSingleton<IMicrophoneStateService>(sp => sp.GetRequiredService<PulseAudioMixerService>());
        services.AddSingleton<IAudioInputVolumeService>(sp => sp.GetRequiredService<PulseAudioMixerService>());
        services.AddSingleton<IAudioDuckingService>(sp => sp.GetRequiredService<PulseAudioMixerService>());
        services.AddSingleton<IAudioDeviceResetter>(sp => sp.GetRequiredService<PulseAudioMixerService>());
        return services;
    }
}
