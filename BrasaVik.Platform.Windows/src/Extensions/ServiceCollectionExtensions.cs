/*
 * Registers the Windows implementation of each platform abstraction with Microsoft dependency
 * injection, all as singletons, so every consumer that resolves an interface from the same
 * provider shares one instance. Call it once while building the service collection. Microsoft
 * dependency injection hands out the last registration when a single service is resolved, so
 * calling this after other registrations for these interfaces makes the Windows types the ones
 * returned.
 */
using Microsoft.Extensions.DependencyInjection;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Context;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Windows.Services;

namespace BrasaVik.Platform.Windows.Extensions;

/// <summary>
/// Extension methods for registering Windows-specific services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Windows platform services to the service collection.
    /// </summary>
    public static IServiceCollection AddWindowsPlatformServices(this IServiceCollection services)
    {
        services.AddSingleton<IForegroundElevationProbe, WindowsForegroundElevationProbe>();
        // HookLivenessProbe is registered under its concrete type rather than an interface, so
        // consumers must request the class itself. The factory lambda builds it directly with a
        // null argument instead of letting the container resolve its constructor parameters.
        services.AddSingleton<HookLivenessProbe>(_ => new HookLivenessProbe(null));
        services.AddSingleton<IElevatedHotkeyWatcher, WindowsElevatedHotkeyWatcher>();
        services.AddSingleton<IGlobalHotkeyService, WindowsGlobalHotkeyService>();
        services.AddSingleton<IClipboardService, WindowsClipboardService>();
        services.AddSingleton<ITextInjectionService, WindowsTextInjectionService>();
        services.AddSingleton<ISecureCredentialStore, WindowsSecureCredentialStore>();
        services.AddSingleton<IPermissionCheckService, WindowsPermissionCheckService>();
        services.AddSingleton<IHotkeyConflictDetector, WindowsHotkeyConflictDetector>();
        services.AddSingleton<IContextHarvester, WindowsContextHarvester>();
        services.AddSingleton<IWindowFocusService, WindowsWindowFocusService>();
        services.AddSingleton<ICursorPositionProvider, WindowsCursorPositionProvider>();

        // Each of these types is created on first resolution, not at registration, so constructor
        // side effects happen only once something asks for the service.
        services.AddSingleton<IAudioPlatformConfig, WindowsAudioPlatformConfig>();
        services.AddSingleton<ISoundEffectService, WindowsSoundEffectService>();
        services.AddSingleton<ISelectedTextService, WindowsSelectedTextService>();
        services.AddSingleton<IAudioDuckingService, WindowsAudioDuckingService>();
        services.AddSingleton<IMicrophoneStateService, WindowsMicrophoneStateService>();
        services.AddSingleton<ISystemAudioCaptureService, WasapiLoopbackCaptureService>();
        services.AddSingleton<IInstalledAppService, WindowsInstalledAppService>();
        services.AddSingleton<IAppManagementService, WindowsAppManagementService>();
        services.AddSingleton<IKeystrokeService, WindowsKeystrokeService>();

        services.AddSingleton<ISleepWakeNotifier, WindowsSleepWakeNotifier>();
        services.AddSingleton<IMediaPlaybackMonitor, WindowsMediaPlaybackMonitor>();
        services.AddSingleton<IIdleTimeProvider, WindowsIdleTimeProvider>();
        services.AddSingleton<ITextToSpeechService, WindowsTextToSpeechService>();
        services.AddSingleton<IDeepLinkHandler, WindowsDeepLinkHandler>();
        services.AddSingleton<ICrashEventProvider, WindowsCrashEventProvider>();

        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
