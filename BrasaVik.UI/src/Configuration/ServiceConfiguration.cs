/*
 * Builds the application's dependency-injection container. ConfigureServices detects the running
 * OS and registers the cross-platform core services. It then loads that OS's platform assembly by
 * name and calls its registration extension through reflection, and adds the Avalonia services and
 * view models last. Many factories make a concrete type and its interface resolve to one shared
 * instance, or pass in optional services fetched with GetService, which yields null when nothing
 * is registered. Two factories hand extra collaborators to AiProviderService after it is built, so
 * it gets them only when the model catalog or the intranet sync server is first resolved.
 */
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.IDE;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Notifications;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Localization;
using BrasaVik.Core.WakeWord;
using BrasaVik.Core.Events;
using BrasaVik.Core.IDE;
using BrasaVik.UI.Services;
using BrasaVik.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Core.Llm;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Settings;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Configuration
{
    /// <summary>
    /// DI configuration with automatic platform detection
    /// </summary>
    public static class ServiceConfiguration
    {
        /// <summary>
        /// Inside this class the name OperatingSystem means this nested enum, which hides
        /// System.OperatingSystem for all code below. DetectOperatingSystem picks the value and
        /// both platform switches branch on it.
        /// </summary>
        public enum OperatingSystem
        {
            Windows,
            macOS,
            Linux
        }

        /// <summary>
        /// Order matters only where registrations overlap. Core entries go in first, so if the
        /// platform assembly later registers the same service type, a single-instance resolve
        /// returns the platform one, since the last registration wins. On an unrecognised OS,
        /// detection throws before anything is registered.
        /// </summary>
        public static void ConfigureServices(IServiceCollection services)
        {
            var os = DetectOperatingSystem();
            Log.Information("Detected operating system: {OperatingSystem}", os);

            ConfigureCoreServices(services);
            ConfigurePlatformServices(services, os);
            ConfigureUIServices(services);
        }

        /// <summary>
        /// Checks Windows, then OSX, then Linux and returns the first match. Any other platform
        /// RuntimeInformation can report, such as FreeBSD, falls through to the
        /// PlatformNotSupportedException.
        /// </summary>
        public static OperatingSystem DetectOperatingSystem()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return OperatingSystem.Windows;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return OperatingSystem.macOS;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return OperatingSystem.Linux;

            throw new PlatformNotSupportedException("Unsupported operating system");
        }

        /// <summary>
        /// Registers everything that does not come from the platform assembly. Many factories here
        /// ask for platform-provided types with GetService, such as the sleep/wake and
        /// device-change notifiers, keystroke and text-injection services and sound effects. Those
        /// arguments are null unless the platform registration supplied them, whereas
        /// GetRequiredService throws when its type is missing.
        /// </summary>
        private static void ConfigureCoreServices(IServiceCollection services)
        {
            // ClearProviders drops the default logging providers, so every ILogger<T> writes only
            // through Serilog. AddSerilog without arguments uses the static Log logger, the same
            // one ConfigureServices logs to.
            services.AddLogging(builder =>
            {
                builder.ClearProviders();
                builder.AddSerilog();
            });

            // Settings & localization
            services.AddSingleton<Abstractions.Settings.ISettingsService, JsonSettingsService>();

            // StoragePathResolver's AppDataDirectory and ModelsDirectory are read by several
            // factories below, which root their files there. Those factories receive only the
            // directory string, not the resolver.
            services.AddSingleton<ILocalizationService, JsonLocalizationService>();
            services.AddSingleton<IStoragePathResolver, StoragePathResolver>();
            services.AddSingleton<StorageMigrationService>();

            // One EventAggregator instance is shared by all consumers. The microphone readiness
            // checker and the wake-word service take it as an optional dependency.
            services.AddSingleton<IEventAggregator, EventAggregator>();

            // Shared audio filter pipeline
            services.AddSingleton<IAudioFilterPipeline, AudioFilterPipeline>();

            // Registered through a factory because the enumerator gets callbacks into services
            // that themselves depend on it. The IWakeWordService factory asks for
            // IAudioDeviceEnumerator, so resolving the wake-word service eagerly here would
            // recurse. The lambdas defer that lookup until the enumerator actually calls them.
            services.AddSingleton<IAudioDeviceEnumerator>(sp =>
            {
                // Resolves the IAudioCaptureDriver forward further down, which is the
                // PortAudioCaptureDriver singleton, not the private driver inside MicCaptureHub.
                // GetService means null is passed if no driver is registered.
                var capturePipeline = sp.GetService<IAudioCaptureDriver>();
                return new PortAudioDeviceEnumerator(
                    sp.GetRequiredService<ILogger<PortAudioDeviceEnumerator>>(),
                    captureDriver: capturePipeline,
                    isExternalStreamOpen: () =>
                    {
                        // A stream counts as externally open when the wake-word service holds its
                        // stream open or the mic hub is active. The == true comparisons turn a
                        // missing service, which gives null, into false. If the callback runs
                        // after the provider is disposed, GetService throws
                        // ObjectDisposedException, and that is reported as no open stream.
                        try
                        {
                            return sp.GetService<IWakeWordService>()?.IsStreamOpen == true
                                   || sp.GetService<IMicCaptureHub>()?.IsActive == true;
                        }
                        catch (ObjectDisposedException) { return false; }
                    },
                    deviceChangeNotifier: sp.GetService<IAudioDeviceChangeNotifier>(),
                    sleepWakeNotifier: sp.GetService<ISleepWakeNotifier>(),
                    wakeWordAccessor: () =>
                    {
                        // Same deferred lookup for the wake-word service itself. It yields null
                        // both when the service is not registered and when the provider has
                        // already been disposed.
                        try
                        {
                            return sp.GetService<IWakeWordService>();
                        }
                        catch (ObjectDisposedException) { return null; }
                    }
                );
            });

            // DeepFilterNet model manager
            services.AddSingleton<IDeepFilterModelManager, DeepFilterModelManager>();

            // Microphone readiness checker
            services.AddSingleton<MicrophoneReadinessChecker>(sp => new MicrophoneReadinessChecker(
                sp.GetRequiredService<ILogger<MicrophoneReadinessChecker>>(),
                sp.GetService<IEventAggregator>(),
                sp.GetService<IMicrophoneStateService>()));

            // Audio capture: concrete driver, the driver interface forwarded to it,
            // and the capture service.
            services.AddSingleton<PortAudioCaptureDriver>(sp => new PortAudioCaptureDriver(
                sp.GetRequiredService<ILogger<PortAudioCaptureDriver>>(),
                sp.GetService<IAudioFilterPipeline>(),
                sleepWakeNotifier: sp.GetService<ISleepWakeNotifier>(),
                audioDeviceResetter: sp.GetService<IAudioDeviceResetter>(),
                audioDeviceChangeNotifier: sp.GetService<IAudioDeviceChangeNotifier>(),
                readinessChecker: sp.GetService<MicrophoneReadinessChecker>()));
            // Forwarding factory, so IAudioCaptureDriver resolves to the same
            // PortAudioCaptureDriver singleton registered just above. A plain
            // AddSingleton<IAudioCaptureDriver, PortAudioCaptureDriver>() would build a second,
            // independent driver.
            services.AddSingleton<IAudioCaptureDriver>(sp => sp.GetRequiredService<PortAudioCaptureDriver>());
            services.AddSingleton<IAudioCaptureService, AudioCaptureService>();

            // Core registers only the Null system-audio capture. That is what resolves unless a
            // later registration of ISystemAudioCaptureService, such as one from the platform
            // assembly, takes precedence.
            services.AddSingleton<ISystemAudioCaptureService, NullSystemAudioCaptureService>();

            // The hub gets its own AudioCaptureService and PortAudioCaptureDriver, created with
            // new and given the same arguments as the singleton driver. It therefore captures
            // through a different driver object than IAudioCaptureDriver does. These inner objects
            // are not registered, so nothing else can resolve them, and the container tracks only
            // the hub for disposal.
            services.AddSingleton<IMicCaptureHub>(sp => new MicCaptureHub(
                new AudioCaptureService(
                    sp.GetRequiredService<ILogger<AudioCaptureService>>(),
                    new PortAudioCaptureDriver(
                        sp.GetRequiredService<ILogger<PortAudioCaptureDriver>>(),
                        sp.GetService<IAudioFilterPipeline>(),
                        sleepWakeNotifier: sp.GetService<ISleepWakeNotifier>(),
                        audioDeviceResetter: sp.GetService<IAudioDeviceResetter>(),
                        audioDeviceChangeNotifier: sp.GetService<IAudioDeviceChangeNotifier>(),
                        readinessChecker: sp.GetService<MicrophoneReadinessChecker>())),
                sp.GetRequiredService<ILogger<MicCaptureHub>>()));

            // The shared VAD singleton. The wake-word factory below does not use it; it builds its
            // own separate SileroVadService.
            services.AddSingleton<IVadService, SileroVadService>();
            services.AddSingleton<IVadModelManager, VadModelManager>();

            // Diagnostic log path provider
            services.AddSingleton<Core.Diagnostics.ILogPathProvider, Core.Diagnostics.LogPathProvider>();

            // Diagnostic report generation services
            services.AddSingleton<Core.Diagnostics.IDiagnosticLogReader, Core.Diagnostics.DiagnosticLogReader>();
            // Diagnostics services are all singletons, so report collection, sending and the
            // verbose log window each reuse one instance for the application's lifetime.
            services.AddSingleton<IRawAudioDeviceSource, PortAudioRawDeviceSource>();
            services.AddSingleton<IAudioDiagnosticsProvider, AudioDiagnosticsProvider>();
            services.AddSingleton<BrasaVik.Abstractions.Diagnostics.ISystemInfoProvider, Services.SystemInfoProvider>();
            services.AddSingleton<BrasaVik.Abstractions.Diagnostics.IDiagnosticReportCollector, Core.Diagnostics.DiagnosticReportCollector>();
            services.AddSingleton<BrasaVik.Core.Diagnostics.IDiagnosticReportSender, BrasaVik.Core.Diagnostics.DiagnosticReportSender>();
            services.AddSingleton<BrasaVik.Abstractions.Diagnostics.IVerboseLogWindow, Services.VerboseLogWindow>();
            // Dictation diagnostics: DictationDiagnosticSession is the concrete
            // timeline; IDiagnosticTimeline is the same instance.
            services.AddSingleton<BrasaVik.Core.Diagnostics.DictationDiagnosticSession>();
            // Forward, so IDiagnosticTimeline and DictationDiagnosticSession are one object.
            // Entries recorded through the interface, which the wake-word service takes
            // optionally, are the same ones held by the concrete session.
            services.AddSingleton<BrasaVik.Abstractions.Diagnostics.IDiagnosticTimeline>(
                sp => sp.GetRequiredService<BrasaVik.Core.Diagnostics.DictationDiagnosticSession>());
            // The runner and journal recovery are built by the container and can take the session
            // singleton above through their constructors.
            services.AddSingleton<BrasaVik.Core.Diagnostics.IDictationDiagnosticRunner, BrasaVik.Core.Diagnostics.DictationDiagnosticRunner>();
            services.AddSingleton<BrasaVik.Core.Diagnostics.DiagnosticJournalRecovery>();

            // ASR services
            services.AddSingleton<IWhisperModelManager, WhisperModelManager>();
            // The provisioner works under the app-data directory and needs IHttpClientFactory,
            // which AddHttpClient registers further down. Registration order does not matter
            // because this factory runs only on first resolution.
            services.AddSingleton<IGpuRuntimeProvisioner>(sp => new CudaRuntimeProvisioner(
                sp.GetRequiredService<IStoragePathResolver>().AppDataDirectory,
                sp.GetRequiredService<System.Net.Http.IHttpClientFactory>(),
                sp.GetRequiredService<ILogger<CudaRuntimeProvisioner>>()));
            // WhisperEngine dictation instance: GPU use follows the UseGpuForDictation setting.
            services.AddSingleton<WhisperEngine>(sp => new WhisperEngine(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger<WhisperEngine>(),
                sp.GetRequiredService<Abstractions.Audio.IAudioPlatformConfig>(),
                gpuEnabled: false,
                getGpuForDictationSetting: () =>
                {
                    var settings = sp.GetRequiredService<Abstractions.Settings.ISettingsService>().LoadSync();
                    return settings.UseGpuForDictation;
                },
                gpuRuntimeProvisioner: sp.GetRequiredService<Abstractions.Asr.IGpuRuntimeProvisioner>()));
            services.AddSingleton<BrasaVik.Abstractions.Asr.IAsrModelManager, BrasaVik.Core.Asr.AsrModelManager>();
            // The Parakeet and Qwen engines are registered only under their concrete types, so
            // consumers must ask for the classes themselves, not an interface.
            services.AddSingleton<BrasaVik.Core.Asr.ParakeetEngine>();
            services.AddSingleton<BrasaVik.Core.Asr.QwenAsrEngine>();

            // ParakeetCpuBridge as IAsrBridge (TryAddSingleton so an earlier
            // registration wins).
            services.TryAddSingleton<Abstractions.Asr.IAsrBridge, ParakeetCpuBridge>();

            // Backend-agnostic ASR factory.
            services.AddSingleton<IAsrServiceFactory, AsrServiceFactory>();

            // Core registers the Null media playback monitor. The wake-word service receives
            // whichever IMediaPlaybackMonitor registration resolves last.
            services.AddSingleton<Abstractions.SystemIntegration.IMediaPlaybackMonitor, Core.SystemIntegration.NullMediaPlaybackMonitor>();

            // Mic-capture diagnostic seam
            services.AddSingleton<Core.Pipeline.PipelineDebugCapture>();

            services.AddSingleton<IFileTrashService, FileTrashService>();
            // One AudioRecordingSaver is shared. IAudioRecordingSaver forwards to it, and the
            // transaction-history factory asks for the concrete type with GetService.
            services.AddSingleton<Core.Audio.AudioRecordingSaver>();
            services.AddSingleton<IAudioRecordingSaver>(sp => sp.GetRequiredService<Core.Audio.AudioRecordingSaver>());
            services.AddSingleton<IPipelineWatchdog, Core.Pipeline.PipelineWatchdog>();
            // Watchdog and orchestrator are singletons built by the container, so the orchestrator
            // can receive the one shared watchdog through its constructor.
            services.AddSingleton<IPipelineOrchestrator, Core.Pipeline.PipelineOrchestrator>();

            services.AddSingleton<IAudioPlaybackService, Core.Audio.AudioPlaybackService>();
            // The model lifecycle manager, local model manager and LlamaSharp service are
            // singletons, so a locally loaded model is held by one service instance per process.
            services.AddSingleton<IModelLifecycleManager, Core.Services.ModelLifecycleManager>();
            services.AddSingleton<ILocalModelManager, LocalModelManager>();
            services.AddSingleton<LlamaSharpLocalService>();
            services.AddSingleton<TonePresetResolver>();
            services.AddSingleton<LlmResponseCache>();
            // Named HttpClient for the platform client.
            services.AddHttpClient("BrasaVikPlatform", c =>
            {
                // Requests through this named client give up after 60 seconds and send a fixed
                // User-Agent. A caller gets these settings only by asking IHttpClientFactory for
                // the name BrasaVikPlatform.
                c.Timeout = TimeSpan.FromSeconds(60);
                c.DefaultRequestHeaders.Add("User-Agent", "BrasaVik-Desktop");
            });
            // Both refinement back ends are registered under their own concrete types. Anything
            // resolving ILlmRefinementService gets RoutingLlmRefinementService instead.
            services.AddSingleton<ResponsesApiRefinementService>();
            services.AddSingleton<SemanticKernelRefinementService>();
            services.AddSingleton<ILlmRefinementService, RoutingLlmRefinementService>();

            // Chat clients registered under keys "builtin" (Responses) and "external"
            // (Chat Completions), routed through LlmChatClientRouter.
            services.AddKeyedSingleton<BrasaVik.Abstractions.Llm.ILlmChatClient,
                Core.Llm.Clients.ResponsesApiChatClient>("builtin");
            // Keyed registrations are invisible to plain resolution. Only GetRequiredKeyedService
            // with "builtin" or "external" returns these clients directly.
            services.AddKeyedSingleton<BrasaVik.Abstractions.Llm.ILlmChatClient,
                Core.Llm.Clients.ChatCompletionsChatClient>("external");
            // The non-keyed ILlmChatClient is the router, built from the two keyed clients plus
            // its logger. Resolving ILlmChatClient without a key therefore always goes through
            // LlmChatClientRouter.
            services.AddSingleton<BrasaVik.Abstractions.Llm.ILlmChatClient>(sp =>
                new Core.Llm.Clients.LlmChatClientRouter(
                    sp.GetRequiredKeyedService<BrasaVik.Abstractions.Llm.ILlmChatClient>("builtin"),
                    sp.GetRequiredKeyedService<BrasaVik.Abstractions.Llm.ILlmChatClient>("external"),
                    sp.GetRequiredService<ILogger<Core.Llm.Clients.LlmChatClientRouter>>()));

            // Command mode: voice-driven LLM rewrite of the selected text.
            services.AddSingleton<BrasaVik.Abstractions.Llm.ICommandModeService, Core.Llm.CommandModeService>();

            services.AddSingleton<BrasaVik.Abstractions.Dictionary.ITeamDictionaryService, Core.Dictionary.TeamDictionaryService>();
            // IDictionaryService resolves to the personal dictionary; the team dictionary is
            // reachable only through ITeamDictionaryService.
            services.AddSingleton<BrasaVik.Abstractions.Dictionary.IDictionaryService, Core.Dictionary.PersonalDictionaryService>();
            // Single AppFavoritesService instance — typed and iface resolve to the
            // same singleton.
            services.AddSingleton<Core.WakeWord.AppFavoritesService>(sp =>
                new Core.WakeWord.AppFavoritesService(
                    sp.GetRequiredService<IStoragePathResolver>().AppDataDirectory,
                    sp.GetRequiredService<ILogger<Core.WakeWord.AppFavoritesService>>(),
                    sp.GetRequiredService<Core.Sync.ILocalChangeSignal>()));
            // Forward, so IAppFavoritesService and AppFavoritesService are one object. Its factory
            // needs ILocalChangeSignal, which is registered further down.
            services.AddSingleton<IAppFavoritesService>(sp => sp.GetRequiredService<Core.WakeWord.AppFavoritesService>());

            // Shared by VoskWakeWordService and the balloon notifications
            services.AddSingleton<Core.WakeWord.CustomVocabularyService>(sp =>
                new Core.WakeWord.CustomVocabularyService(
                    sp.GetRequiredService<IStoragePathResolver>().AppDataDirectory,
                    sp.GetRequiredService<ILogger<Core.WakeWord.CustomVocabularyService>>(),
                    sp.GetRequiredService<Core.Sync.ILocalChangeSignal>()));
            // Forward for the vocabulary service. The balloon notification factory and the
            // wake-word factory both resolve the interface and so get this same instance.
            services.AddSingleton<ICustomVocabularyService>(sp => sp.GetRequiredService<Core.WakeWord.CustomVocabularyService>());

            // Voice-command resolvers used by CommandMappingService.
            services.AddSingleton<IAutoAppResolver, AutoAppResolver>();
            // Both resolvers are container-built singletons. The CommandMappingService factory
            // passes them in by name.
            services.AddSingleton<IParameterizedCommandResolver, ParameterizedCommandResolver>();
            // Wake-word/command grammar budget.
            services.AddSingleton<Abstractions.WakeWord.IGrammarBudgetService, Core.WakeWord.GrammarBudgetService>();

            // The vocabulary service is required here. The sound effect and settings services are
            // optional and pass null when absent.
            services.AddSingleton<IBalloonNotificationService>(sp => new BalloonNotificationService(
                sp.GetRequiredService<ILogger<BalloonNotificationService>>(),
                sp.GetRequiredService<ICustomVocabularyService>(),
                sp.GetService<BrasaVik.Abstractions.SystemIntegration.ISoundEffectService>(),
                sp.GetService<BrasaVik.Abstractions.Settings.ISettingsService>()));

            // Single CommandMappingService instance — typed and iface resolve to the
            // same singleton.
            services.AddSingleton<CommandMappingService>(sp => new CommandMappingService(
                sp.GetRequiredService<IStoragePathResolver>().AppDataDirectory,
                vocabCheck: null,
                logger: sp.GetRequiredService<ILogger<CommandMappingService>>(),
                autoResolver: sp.GetRequiredService<IAutoAppResolver>(),
                paramResolver: sp.GetRequiredService<IParameterizedCommandResolver>(),
                signal: sp.GetRequiredService<Core.Sync.ILocalChangeSignal>()));
            // Forward for the command mapping service. Its factory passes vocabCheck as null and
            // stores its data under AppDataDirectory.
            services.AddSingleton<ICommandMappingService>(sp => sp.GetRequiredService<CommandMappingService>());

            // Voice-command template catalog.
            services.AddSingleton<ICommandTemplateService, CommandTemplateService>();

            // Portable voice-command bundle.
            services.AddSingleton<IVoiceCommandBundleService, VoiceCommandBundleService>();

            // Encryption for API keys at rest, backed by the secure credential store.
            services.AddSingleton<ApiKeyEncryptionService>(sp => new ApiKeyEncryptionService(
                sp.GetRequiredService<BrasaVik.Abstractions.Settings.ISecureCredentialStore>(),
                sp.GetRequiredService<ILogger<ApiKeyEncryptionService>>()));

            // Command-action execution layer + history persistence.
            services.AddSingleton<ICommandActionExecutor>(sp => new Core.WakeWord.Executors.SendKeysExecutor(
                sp.GetService<BrasaVik.Abstractions.SystemIntegration.IKeystrokeService>()!,
                sp.GetService<BrasaVik.Abstractions.SystemIntegration.ITextInjectionService>()!,
                sp.GetRequiredService<Abstractions.Settings.ISettingsService>(),
                sp.GetRequiredService<ILogger<Core.WakeWord.Executors.SendKeysExecutor>>(),
                sp.GetService<BrasaVik.Core.Settings.ApiKeyEncryptionService>()!,
                sp.GetService<BrasaVik.Abstractions.Context.IContextHarvester>(),
                sp.GetService<BrasaVik.Abstractions.SystemIntegration.IForegroundElevationProbe>()));
            // ICommandActionExecutor is registered ten times: SendKeysExecutor above plus the nine
            // here. A constructor parameter of IEnumerable<ICommandActionExecutor> receives all
            // ten in registration order. Resolving a single ICommandActionExecutor returns only
            // the last one, OpenFileExecutor.
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.KeyComboExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.OpenAppExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.CloseAppExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.ForceCloseAppExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.BringToFrontExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.SendToBackExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.HideAppExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.OpenUrlExecutor>();
            services.AddSingleton<ICommandActionExecutor, Core.WakeWord.Executors.OpenFileExecutor>();
            // The dispatcher is built by the container from its constructor parameters, so any
            // executors it takes come from the registrations above.
            services.AddSingleton<Core.WakeWord.Executors.CommandActionDispatcher>();
            services.AddSingleton<Core.History.SqliteHistoryRepository>();
            // History lives in one SqliteHistoryRepository, and IHistoryRepository forwards to it.
            // HistoryTokenSubstitutor reads through that interface, so substitutions see the same
            // store.
            services.AddSingleton<BrasaVik.Abstractions.History.IHistoryRepository>(
                sp => sp.GetRequiredService<Core.History.SqliteHistoryRepository>());
            // Placeholder substitution in action parameters, resolved against history.
            services.AddSingleton<IActionParamSubstitutor>(sp => new HistoryTokenSubstitutor(
                sp.GetRequiredService<IHistoryRepository>(),
                sp.GetRequiredService<ILogger<HistoryTokenSubstitutor>>()));

            // SQLite-backed registry of seeded default templates.
            services.AddSingleton<ISeededTemplateRegistry>(sp => new SqliteSeededTemplateRegistry(
                sp.GetRequiredService<IStoragePathResolver>().AppDataDirectory,
                sp.GetRequiredService<ILogger<SqliteSeededTemplateRegistry>>()));

            // Default voice-command mapping seeder.
            services.AddSingleton<IDefaultMappingSeeder>(sp => new DefaultMappingSeeder(
                sp.GetRequiredService<ICommandTemplateService>(),
                sp.GetRequiredService<ICommandMappingService>(),
                sp.GetRequiredService<ISeededTemplateRegistry>(),
                sp.GetRequiredService<ILogger<DefaultMappingSeeder>>()));

            services.AddSingleton<IIdeContextDetector, Core.IDE.IdeContextDetector>();

            // Multi-language support — cross-platform services.
            services.AddSingleton<BrasaVik.Abstractions.Settings.IPreferredLanguageService, PreferredLanguageService>();
            // AI provider configuration, backed by SQLite.
            services.AddSingleton<SqliteAiProviderRepository>();
            // The provider service is built from the SQLite repository, settings, the API-key
            // encryption service and a logger. The catalog and sync collaborators are not
            // constructor arguments; the PlatformModelCatalogService and IIntranetSyncServer
            // factories set them later.
            services.AddSingleton<BrasaVik.Abstractions.Settings.IAiProviderService>(sp =>
            {
                var manager = sp.GetRequiredService<SqliteAiProviderRepository>();
                var encryptionService = sp.GetRequiredService<ApiKeyEncryptionService>();
                return new AiProviderService(
                    manager,
                    sp.GetRequiredService<Abstractions.Settings.ISettingsService>(),
                    encryptionService,
                    sp.GetRequiredService<ILogger<AiProviderService>>());
            });
            services.AddSingleton<Abstractions.Settings.IDeviceCredentialStore, Core.Services.DeviceCredentialStore>();
            services.AddSingleton<Abstractions.Settings.IDeviceEnvironmentSwitcher, Core.Services.DeviceEnvironmentSwitcher>();
            services.AddSingleton<Abstractions.Settings.IPlatformAuthService, Core.Services.PlatformAuthService>();
            services.AddSingleton<Core.Services.PlatformModelCatalogService>(sp =>
            {
                // ActivatorUtilities builds the catalog from its own constructor parameters. The
                // catalog is handed to AiProviderService only if IAiProviderService resolves to
                // that concrete class, and only on the catalog's first resolution. For example,
                // that happens when GlobalVocabularyViewModel is created, since it requires the
                // catalog.
                var catalog = ActivatorUtilities.CreateInstance<Core.Services.PlatformModelCatalogService>(sp);
                // The catalog is injected into the provider service here rather
                // than via its ctor.
                if (sp.GetService<Abstractions.Settings.IAiProviderService>() is AiProviderService aiProviderService)
                    aiProviderService.SetCatalogService(catalog);
                return catalog;
            });

            // Workspace content extractor.
            services.AddSingleton<Abstractions.Workspaces.IWorkspaceContentExtractor, Core.Workspaces.WorkspaceContentExtractor>();

            // LocalChangeSignal is registered after the favourites, vocabulary and command mapping
            // factories that require it. That works because those factories run only on first
            // resolution, when the whole collection is already built.
            services.AddSingleton<Core.Sync.ILocalChangeSignal, Core.Sync.LocalChangeSignal>();

            services.AddSingleton<Core.Workspaces.SqliteWorkspaceRepository>();
            services.AddSingleton<Abstractions.Workspaces.IWorkspaceService, Core.Workspaces.WorkspaceService>();
            // The workspace seeder and SqliteWorkspaceRepository are registered only under their
            // concrete types, so they are resolved by class name.
            services.AddSingleton<Core.Workspaces.DefaultWorkspaceSeeder>();

            // Onboarding ViewModel — a new instance per resolve.
            services.AddTransient<ViewModels.Onboarding.OnboardingViewModel>(sp =>
                new ViewModels.Onboarding.OnboardingViewModel(
                    sp.GetService<BrasaVik.Abstractions.SystemIntegration.IPermissionCheckService>(),
                    sp.GetService<BrasaVik.Abstractions.Asr.IAsrModelManager>()));

            // ─── Platform track: Settings sync ───
            services.AddSingleton<BrasaVik.Abstractions.Settings.IUskProvider, Core.Services.KeychainUskProvider>();
            services.AddSingleton<BrasaVik.Abstractions.Settings.ISyncEncryptionService, Core.Services.SyncEncryptionService>();
            services.AddSingleton<BrasaVik.Abstractions.Settings.IPrivateSyncKeyService, Core.Services.PrivateSyncKeyService>();
            // SyncAgent is the ISyncService, and the coordinator and cloud controller are built by
            // the container. They can therefore receive the encryption and key services above as
            // shared singletons.
            services.AddSingleton<BrasaVik.Abstractions.Settings.ISyncService, Core.Services.SyncAgent>();
            services.AddSingleton<Core.Services.SyncEndpointResolver>();
            services.AddSingleton<Core.Services.ISyncRealtimeChannel, Core.Services.SyncRealtimeChannel>();
            services.AddSingleton<BrasaVik.Abstractions.Settings.IPrivateSyncCoordinator, Core.Services.PrivateSyncCoordinator>();
            services.AddSingleton<BrasaVik.Abstractions.Settings.ICloudSyncController, Core.Services.CloudSyncController>();

            // ─── Local-network sync (intranet) ───
            services.AddSingleton<BrasaVik.Abstractions.IntranetSync.IDevicePairingService, Core.IntranetSync.DevicePairingService>();
            services.AddSingleton<BrasaVik.Abstractions.IntranetSync.IServiceDiscoveryPublisher, Core.IntranetSync.MdnsServicePublisher>();
            services.AddSingleton<Core.IntranetSync.IntranetVersionTracker>();
            services.AddSingleton<BrasaVik.Abstractions.IntranetSync.IIntranetSyncServer>(sp =>
            {
                // The sync server is created with ActivatorUtilities. It is then passed to
                // AiProviderService through SetSyncInfrastructure, together with the
                // IntranetVersionTracker singleton. As with the catalog, that happens only on the
                // server's first resolution and only if IAiProviderService is the concrete
                // AiProviderService.
                var server = ActivatorUtilities.CreateInstance<Core.IntranetSync.IntranetSyncServer>(sp);
                // The provider service is created before the sync server, so we inject after.
                if (sp.GetService<BrasaVik.Abstractions.Settings.IAiProviderService>() is AiProviderService aiSvc)
                {
                    aiSvc.SetSyncInfrastructure(
                        sp.GetRequiredService<Core.IntranetSync.IntranetVersionTracker>(),
                        server);
                }
                return server;
            });

            // Selected-text service.
            services.AddSingleton<BrasaVik.Abstractions.SystemIntegration.ISelectedTextService,
                                  BrasaVik.Core.Services.ClipboardSelectedTextService>();

            // Settings publish hook.
            services.AddSingleton<Core.Sync.ISettingsSyncPublisher, Core.Sync.SettingsSyncPublisher>();

            // Synced-settings store.
            services.AddSingleton<Core.Sync.ISyncedSettingsStore, Core.Sync.SyncedSettingsStore>();

            // Transient, so each resolve creates a new FileTranscriptionService, while its
            // dependencies can still be shared singletons.
            services.AddTransient<Abstractions.Transcription.IFileTranscriptionService, Core.Transcription.FileTranscriptionService>();
            services.AddSingleton<Core.Recording.SqliteRecordingRepository>();

            // Meeting Recorder — recording history registry
            services.AddSingleton<Abstractions.Recording.IRecordingHistoryService, Core.Recording.RecordingHistoryService>();
            services.AddSingleton<Abstractions.Recording.IFileImportTranscriptionService, Core.Recording.FileImportTranscriptionService>();
            services.AddSingleton<Abstractions.Recording.IRecordingReprocessor, Core.Recording.RecordingReprocessor>();
            // Transcript viewer and file import view models are transient, so every resolve gets
            // its own instance with its own state.
            services.AddTransient<Core.ViewModels.Recording.TranscriptViewerViewModel>();
            services.AddTransient<Core.ViewModels.Recording.FileImportViewModel>();

            // File-transcription pipeline: FFmpeg provisioner, decoder and compressor.
            // The decoder and compressor interfaces share one FfmpegMediaDecoder.
            services.AddSingleton<Core.Transcription.FfmpegPathResolver>();
            services.AddSingleton<Abstractions.Transcription.IFfmpegProvisioner, Core.Transcription.FfmpegProvisioner>();
            services.AddSingleton<Core.Transcription.FfmpegMediaDecoder>();
            // One FfmpegMediaDecoder backs both IMediaDecoder and IMediaCompressor through these
            // forwards. The cloud long-form service below receives it as its compressor.
            services.AddSingleton<Abstractions.Transcription.IMediaDecoder>(sp => sp.GetRequiredService<Core.Transcription.FfmpegMediaDecoder>());
            services.AddSingleton<Abstractions.Transcription.IMediaCompressor>(sp => sp.GetRequiredService<Core.Transcription.FfmpegMediaDecoder>());

            // Speaker diarization: channel attribution, ML diarizer, the hybrid
            // service that picks between them, and the diarization model manager.
            services.AddSingleton<Core.Diarization.ChannelAttributionDiarizer>();
            // The channel-attribution diarizer is registered only as its concrete type, while the
            // ONNX Runtime diarizer is the only IMlSpeakerDiarizer.
            services.AddSingleton<
                Abstractions.Recording.IMlSpeakerDiarizer,
                Core.Diarization.OnnxRuntimeSpeakerDiarizer>();
            services.AddSingleton<
                Abstractions.Recording.ISpeakerDiarizationService,
                Core.Diarization.HybridSpeakerDiarizationService>();
            // Unlike the Vosk and favourites factories, this manager takes the whole
            // IStoragePathResolver rather than one directory. Its logger is created through
            // ILoggerFactory.
            services.AddSingleton<Abstractions.Recording.IDiarizationModelManager>(sp =>
                new Core.Diarization.DiarizationModelManager(
                    sp.GetRequiredService<Abstractions.Settings.IStoragePathResolver>(),
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger<Core.Diarization.DiarizationModelManager>()));

            // Meeting Recorder — vocabulary pipeline.
            services.AddSingleton<Core.Transcription.RecordingVocabularyPipeline>();

            // Meeting Recorder — long-form Whisper provider with its own WhisperEngine
            // instance, separate from the dictation singleton.
            services.AddSingleton<Abstractions.Transcription.ILongFormAsrProvider>(sp =>
                new Core.Transcription.LongFormWhisperProvider(
                    new Core.Asr.WhisperEngine(
                        sp.GetRequiredService<ILoggerFactory>().CreateLogger<Core.Asr.WhisperEngine>(),
                        sp.GetRequiredService<Abstractions.Audio.IAudioPlatformConfig>(),
                        gpuEnabled: true,
                        getGpuForDictationSetting: null,
                        gpuRuntimeProvisioner: sp.GetRequiredService<Abstractions.Asr.IGpuRuntimeProvisioner>()),
                    sp.GetRequiredService<Abstractions.Asr.IWhisperModelManager>(),
                    sp.GetRequiredService<Abstractions.Settings.ISettingsService>(),
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger<Core.Transcription.LongFormWhisperProvider>()));
            // The local long-form service is what ILongFormTranscriptionService resolves to. The
            // cloud variant below is registered only under its concrete type.
            services.AddSingleton<Abstractions.Recording.ILongFormTranscriptionService, Core.Transcription.LocalLongFormTranscriptionService>();
            // The cloud service gets a new HttpClient over CloudAsrService.SharedHttpHandler with
            // disposeHandler false. Disposing this client then leaves the shared handler open for
            // its other users.
            services.AddSingleton<Core.Transcription.CloudLongFormTranscriptionService>(sp =>
                new Core.Transcription.CloudLongFormTranscriptionService(
                    sp.GetRequiredService<Abstractions.Settings.IAiProviderService>(),
                    new System.Net.Http.HttpClient(Core.Asr.CloudAsrService.SharedHttpHandler, disposeHandler: false),
                    sp.GetRequiredService<Abstractions.Transcription.IMediaCompressor>(),
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger<Core.Transcription.CloudLongFormTranscriptionService>()));
            services.AddSingleton<Abstractions.Recording.ILongFormTranscriptionServiceFactory, Core.Transcription.LongFormTranscriptionServiceFactory>();

            // Meeting Recorder — recording session manager.
            services.AddSingleton<Abstractions.Recording.IRecordingSessionManager, Core.Recording.RecordingSessionManager>();

            // Meeting Recorder platform services (tray controller + UI launcher).
            services.AddSingleton<Core.Services.MeetingTrayController>();
            // The tray controller lives in core, while the launcher implementation comes from the
            // UI project's Services namespace.
            services.AddSingleton<Core.Services.IMeetingUiLauncher, Services.MeetingUiLauncher>();

            // Transient overlay view model. Its dispatch delegate posts each action to the
            // Avalonia UI thread, so the action runs later on that thread rather than
            // synchronously on the caller's.
            services.AddTransient<Core.ViewModels.Recording.MeetingOverlayViewModel>(sp =>
                new Core.ViewModels.Recording.MeetingOverlayViewModel(
                    sp.GetRequiredService<Abstractions.Recording.IRecordingSessionManager>(),
                    sp.GetRequiredService<Abstractions.Workspaces.IWorkspaceService>(),
                    sp.GetRequiredService<Abstractions.Asr.IWhisperModelManager>(),
                    sp.GetRequiredService<Abstractions.Settings.ISettingsService>(),
                    sp.GetRequiredService<Abstractions.Settings.IPreferredLanguageService>(),
                    sp.GetRequiredService<ILogger<Core.ViewModels.Recording.MeetingOverlayViewModel>>(),
                    dispatch: action => Avalonia.Threading.Dispatcher.UIThread.Post(action)));

            // Recordings settings sub-page ViewModel.
            services.AddTransient<ViewModels.Settings.RecordingsSettingsViewModel>();

            // Transaction history, with the retention taken from settings.
            services.AddSingleton<Abstractions.History.ITransactionHistoryService>(sp =>
            {
                // Settings are read once, when this singleton is first resolved, and
                // HistoryRetention is turned into days then. A later retention change does not
                // reach this instance through its constructor. AudioRecordingSaver is fetched with
                // GetService, so null is passed if it is missing.
                var settings = sp.GetRequiredService<Abstractions.Settings.ISettingsService>().LoadSync();
                // AudioRecordingSaver is optional.
                return new Core.History.TransactionHistoryService(
                    sp.GetRequiredService<ILogger<Core.History.TransactionHistoryService>>(),
                    sp.GetService<Core.Audio.AudioRecordingSaver>(),
                    settings.Storage.HistoryRetention.ToDays());
            });

            // Upload-failure retry.
            services.AddSingleton<Abstractions.Asr.IUploadRetryService, Core.Asr.UploadRetryService>();
            services.AddSingleton<Core.History.UploadRetryQueue>();

            // Usage statistics and trial usage.
            services.AddSingleton<Abstractions.Statistics.IUsageStatisticsService, Core.Statistics.SqliteUsageStatisticsService>();
            services.AddSingleton<Core.Settings.SqliteTrialUsageLedgerRepository>();
            // TrialUsageService is built by the container and can take the ledger repository
            // singleton above.
            services.AddSingleton<Abstractions.Services.ITrialUsageService, Core.Services.TrialUsageService>();

            // User-initiated injection-abort gestures.
            services.AddSingleton<BrasaVik.Abstractions.SystemIntegration.IInjectionAbortService,
                                  BrasaVik.Core.Services.InjectionAbortService>();

            // Vosk wake-word: model manager → custom model manager → wake-word service.
            services.AddSingleton<Core.WakeWord.VoskModelManager>(sp =>
                new Core.WakeWord.VoskModelManager(
                    sp.GetRequiredService<IStoragePathResolver>().ModelsDirectory,
                    sp.GetRequiredService<ILogger<Core.WakeWord.VoskModelManager>>()));
            // The custom wake-word model manager is optional for the wake-word service, which
            // fetches it with GetService.
            services.AddSingleton<Core.WakeWord.CustomWakeWordModelManager>();
            // Builds the wake-word service with a dedicated SileroVadService rather than the
            // shared IVadService singleton. Any exception while creating that VAD is logged and
            // leaves wakeVadService null, so the wake-word service is still created.
            services.AddSingleton<IWakeWordService>(sp =>
            {
                IVadService? wakeVadService = null;
                try
                {
                    wakeVadService = new SileroVadService(
                        sp.GetRequiredService<IStoragePathResolver>(),
                        sp.GetRequiredService<ILoggerFactory>().CreateLogger<SileroVadService>(),
                        sp.GetRequiredService<Abstractions.Audio.IAudioPlatformConfig>(),
                        sp.GetRequiredService<Core.Pipeline.PipelineDebugCapture>());
                }
                catch (Exception ex)
                {
                    sp.GetRequiredService<ILogger<Core.WakeWord.VoskWakeWordService>>().LogWarning(ex,
                        "Wake-word Silero VAD gate could not be created — falling back to RMS energy gate");
                }
                // Settings, the Vosk model manager, favourites and vocabulary are required, so
                // resolution throws if any is missing. Every other argument is optional and may be
                // null, including the device enumerator whose callbacks look this service up
                // lazily.
                return new Core.WakeWord.VoskWakeWordService(
                    sp.GetRequiredService<ILogger<Core.WakeWord.VoskWakeWordService>>(),
                    sp.GetRequiredService<BrasaVik.Abstractions.Settings.ISettingsService>(),
                    sp.GetRequiredService<Core.WakeWord.VoskModelManager>(),
                    sp.GetRequiredService<ILoggerFactory>(),
                    sp.GetService<BrasaVik.Abstractions.Audio.IAudioDeviceChangeNotifier>(),
                    sp.GetService<Abstractions.Audio.IAudioPlaybackService>(),
                    sp.GetService<Core.WakeWord.CustomWakeWordModelManager>(),
                    sp.GetService<Abstractions.WakeWord.ICommandMappingService>(),
                    sp.GetRequiredService<IAppFavoritesService>(),
                    sp.GetRequiredService<ICustomVocabularyService>(),
                    sp.GetService<IBalloonNotificationService>(),
                    sp.GetService<Abstractions.SystemIntegration.ISoundEffectService>(),
                    wakeVadService,
                    sp.GetService<IAudioInputVolumeService>(),
                    sp.GetService<Abstractions.SystemIntegration.IMediaPlaybackMonitor>(),
                    sp.GetService<BrasaVik.Abstractions.Services.IAudioDeviceEnumerator>(),
                    // Optional event aggregator + timeline.
                    sp.GetService<Core.Events.IEventAggregator>(),
                    sp.GetService<Abstractions.Diagnostics.IDiagnosticTimeline>(),
                    sp.GetService<BrasaVik.Abstractions.SystemIntegration.IInjectionAbortService>(),
                    sp.GetService<Core.Audio.MicrophoneReadinessChecker>());
            });

            // The schedule service holds the wake-word singleton. The sleep/wake notifier,
            // idle-time provider and device enumerator are optional and null when unregistered.
            services.AddSingleton<Core.WakeWord.WakeWordScheduleService>(sp =>
                new Core.WakeWord.WakeWordScheduleService(
                    sp.GetRequiredService<IWakeWordService>(),
                    sp.GetRequiredService<BrasaVik.Abstractions.Settings.ISettingsService>(),
                    sp.GetRequiredService<ILogger<Core.WakeWord.WakeWordScheduleService>>(),
                    sp.GetService<BrasaVik.Abstractions.SystemIntegration.ISleepWakeNotifier>(),
                    sp.GetService<BrasaVik.Abstractions.SystemIntegration.IIdleTimeProvider>(),
                    sp.GetService<BrasaVik.Abstractions.Services.IAudioDeviceEnumerator>()));
        }

        /// <summary>
        /// Runs the same reflective platform registration as ConfigurePlatformServices, picking the
        /// same assembly, class and method for each OS, but it logs nothing. On a collection where
        /// ConfigureServices already ran, the platform extension method is invoked a second time.
        /// </summary>
        public static void ConfigurePlatformDeepLinkHandler(IServiceCollection services)
        {
            var os = DetectOperatingSystem();

            // No default branch is reached, because DetectOperatingSystem throws for any OS
            // outside the three enum values.
            switch (os)
            {
                case OperatingSystem.macOS:
                    InvokePlatformServiceRegistration(services, "BrasaVik.Platform.macOS", "BrasaVik.Platform.macOS.Extensions.ServiceCollectionExtensions", "AddMacOSPlatformServices");
                    break;
                case OperatingSystem.Windows:
                    InvokePlatformServiceRegistration(services, "BrasaVik.Platform.Windows", "BrasaVik.Platform.Windows.Extensions.ServiceCollectionExtensions", "AddWindowsPlatformServices");
                    break;
                case OperatingSystem.Linux:
                    InvokePlatformServiceRegistration(services, "BrasaVik.Platform.Linux", "BrasaVik.Platform.Linux.Extensions.ServiceCollectionExtensions", "AddLinuxPlatformServices");
                    break;
            }
        }

        /// <summary>
        /// Maps the detected OS to an assembly, extension class and method name. For example, macOS
        /// becomes AddMacOSPlatformServices on
        /// BrasaVik.Platform.macOS.Extensions.ServiceCollectionExtensions.
        /// </summary>
        private static void ConfigurePlatformServices(IServiceCollection services, OperatingSystem os)
        {
            switch (os)
            {
                case OperatingSystem.Windows:
                    InvokePlatformServiceRegistration(services, "BrasaVik.Platform.Windows", "BrasaVik.Platform.Windows.Extensions.ServiceCollectionExtensions", "AddWindowsPlatformServices");
                    break;
                case OperatingSystem.macOS:
                    InvokePlatformServiceRegistration(services, "BrasaVik.Platform.macOS", "BrasaVik.Platform.macOS.Extensions.ServiceCollectionExtensions", "AddMacOSPlatformServices");
                    break;
                case OperatingSystem.Linux:
                    InvokePlatformServiceRegistration(services, "BrasaVik.Platform.Linux", "BrasaVik.Platform.Linux.Extensions.ServiceCollectionExtensions", "AddLinuxPlatformServices");
                    break;
            }

            // Reached only after the extension method returned. Any failure in
            // InvokePlatformServiceRegistration propagates out of ConfigureServices before this
            // line.
            Log.Information("Registered {OS} platform services", os);
        }

        /// <summary>
        /// Invokes a platform service registration method via reflection.
        /// </summary>
        private static void InvokePlatformServiceRegistration(
            IServiceCollection services, string assemblyName, string extensionClassName, string methodName)
        {
            // Assembly.Load resolves the simple name through the application's normal probing. It
            // throws FileNotFoundException if the platform assembly is not deployed, which aborts
            // container setup.
            var assembly = Assembly.Load(assemblyName);
            // GetType returns null for an unknown full type name instead of throwing, hence the
            // explicit InvalidOperationException.
            var extensionType = assembly.GetType(extensionClassName)
                ?? throw new InvalidOperationException("Platform extension class '" + extensionClassName + "' not found");
            // Only a public static method is found. GetMethod by name alone throws
            // AmbiguousMatchException if the class has more than one public static overload with
            // this name.
            var method = extensionType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public)
                ?? throw new InvalidOperationException("Platform registration method '" + methodName + "' not found");
            // Called as a static method with the collection as its only argument, so the target
            // must take exactly one parameter that accepts IServiceCollection. An exception thrown
            // inside it surfaces wrapped in TargetInvocationException.
            method.Invoke(null, new object[] { services });
        }

        /// <summary>
        /// Registers the Avalonia overlay, toast and update services, then the view models.
        /// Registering them after the platform services does not change resolution, which happens
        /// only once the collection is complete.
        /// </summary>
        private static void ConfigureUIServices(IServiceCollection services)
        {
            // BrasaVik floating overlay service.
            services.AddSingleton<Abstractions.SystemIntegration.IOverlayService,
                Services.AvaloniaOverlayService>();

            services.AddSingleton<Services.IToastService, Services.ToastService>();

            services.AddSingleton<Services.UpdateService>();

            // Singleton view models: every resolve of MainViewModel or any settings sub-page view
            // model returns the same instance for the application's lifetime.
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<HomeViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<LlmProviderSettingsViewModel>();
            services.AddSingleton<HotkeySettingsViewModel>();
            services.AddSingleton<AudioSettingsViewModel>();
            services.AddSingleton<WhisperModelSettingsViewModel>();
            services.AddSingleton<GeneralSettingsViewModel>();
            services.AddSingleton<WorkspacesSettingsViewModel>();
            services.AddSingleton<HistorySettingsViewModel>();
            services.AddSingleton<IntranetSyncSettingsViewModel>();
            services.AddSingleton<PrivateSyncSectionViewModel>();
            services.AddSingleton<AccountSettingsViewModel>();

            // Models ➔ Global Defaults sub-page.
            services.AddSingleton<GlobalDefaultModelsViewModel>();

            // On-Device Models sub-page.
            services.AddSingleton<OnDeviceModelsViewModel>();

            // Models ➔ BYOK API Keys sub-page.
            services.AddSingleton<ByokProviderSettingsViewModel>();

            // Hands-free settings page.
            services.AddSingleton<HandsFreeSettingsViewModel>();

            services.AddSingleton<PlatformSignupViewModel>();

            // Transient: each resolve creates a new listening overlay view model, unlike the
            // singleton pages above.
            services.AddTransient<ListeningOverlayViewModel>();

            // The dispatch delegate posts view-model callbacks to the Avalonia UI thread.
            // GlobalVocabularyViewModel below follows the same pattern and also requires
            // PlatformModelCatalogService, so creating it triggers the catalog factory that links
            // the catalog into AiProviderService.
            services.AddSingleton<Core.ViewModels.PersonalContextViewModel>(sp =>
                new Core.ViewModels.PersonalContextViewModel(
                    sp.GetRequiredService<Core.Sync.ISyncedSettingsStore>(),
                    dispatch: action => Avalonia.Threading.Dispatcher.UIThread.Post(action)));

            // Global Vocabulary page.
            services.AddSingleton<Core.ViewModels.GlobalVocabularyViewModel>(sp =>
                new Core.ViewModels.GlobalVocabularyViewModel(
                    sp.GetRequiredService<Core.Sync.ISyncedSettingsStore>(),
                    dispatch: action => Avalonia.Threading.Dispatcher.UIThread.Post(action),
                    modelCatalog: sp.GetRequiredService<Core.Services.PlatformModelCatalogService>(),
                    aiProviderService: sp.GetRequiredService<Abstractions.Settings.IAiProviderService>(),
                    localizationService: sp.GetRequiredService<Abstractions.Localization.ILocalizationService>()));
        }
    }
}
