using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.Context;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Platform.macOS.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.Platform.macOS.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Every service here is a singleton; if the same interface is registered twice, GetService
    /// returns the last registration.
    /// </summary>
    public static IServiceCollection AddMacOSPlatformServices(this IServiceCollection services)
    {
        services.AddSingleton<IGlobalHotkeyService, Services.MacOSGlobalHotkeyService>();
        services.AddSingleton<IClipboardService, MacOSClipboardService>();
        services.AddSingleton<ITextInjectionService, MacOSTextInjectionService>();
        services.AddSingleton<ISecureCredentialStore, MacOSSecureCredentialStore>();
        services.AddSingleton<IPermissionCheckService, MacOSPermissionCheckService>();
        services.AddSingleton<IHotkeyConflictDetector, MacOSHotkeyConflictDetector>();
        services.AddSingleton<IContextHarvester, MacOSContextHarvester>();
        services.AddSingleton<ICursorPositionProvider, MacOSCursorPositionProvider>();
        services.AddSingleton<ISoundEffectService, MacOSSoundEffectService>();
        services.AddSingleton<IAudioPlatformConfig, MacOSAudioPlatformConfig>();
        services.AddSingleton<IAudioDuckingService, MacOSAudioDuckingService>();
        // ScreenCaptureKit system-audio capture (gated on macOS ≥13 + Screen-Recording permission;
        // falls back to mic-only if unavailable).
        services.AddSingleton<ISystemAudioCaptureService, ScreenCaptureKitAudioService>();
        services.AddSingleton<ISleepWakeNotifier, MacOSSleepWakeNotifier>();
        services.AddSingleton<IMediaPlaybackMonitor, MacOSMediaPlaybackMonitor>();
        services.AddSingleton<IAudioDeviceResetter, MacOSAudioDeviceResetter>();
        services.AddSingleton<IInstalledAppService, MacOSInstalledAppService>();
        services.AddSingleton<IAppManagementService, MacOSAppManagementService>();
        services.AddSingleton<IWindowFocusService, MacOSWindowFocusService>();
        services.AddSingleton<IDeepLinkHandler, MacOSDeepLinkHandler>();
        services.AddSingleton<IKeystrokeService, MacOSKeystrokeService>();
        services.AddSingleton<IIdleTimeProvider, MacOSIdleTimeProvider>();
        services.AddSingleton<ITextToSpeechService, MacTextToSpeechService>();
        services.AddSingleton<ICrashEventProvider, MacOSCrashEventProvider>();

        // ---- Microphone state ----
        // A single MacOSAudioInputVolumeService instance serves both IAudioInputVolumeService and
        // IMicrophoneStateService.
        services.AddSingleton<MacOSAudioInputVolumeService>();
        // The factories resolve the concrete singleton, so both interfaces share one instance;
        // registering each against the type directly would create two separate instances with
        // separate state.
        services.AddSingleton<IAudioInputVolumeService>(sp => sp.GetRequiredService<MacOSAudioInputVolumeService>());
        services.AddSingleton<IMicrophoneStateService>(sp => sp.GetRequiredService<MacOSAudioInputVolumeService>());

        // Notifies of audio device changes.
        services.AddSingleton<IAudioDeviceChangeNotifier, MacOSAudioDeviceChangeNotifier>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
