/*
 * Runs the desktop app's startup, its windows and its shutdown on Avalonia.
 * OnFrameworkInitializationCompleted sets up logging first. It then either runs a short-lived
 * forwarder that passes a protocol URI to the running instance and exits, or builds the DI
 * container, starts recovery tasks, wires deep links and the tray, and posts a UI-thread sequence.
 * That sequence creates the settings window, runs onboarding, checks permissions and starts the
 * background services. Most methods share the _serviceProvider and _settingsWindow fields, and
 * _shutdownRequested lets the exit paths stop the startup sequence between steps. On macOS the
 * class calls the Objective-C runtime directly to set the dock icon and policy, localize the app
 * menu and replace accessibility methods on the native window classes, and a fifteen-minute CPU
 * timer can restart the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.IntranetSync;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Core.Diagnostics;
using BrasaVik.Core.Configuration;
using BrasaVik.Core.History;
using BrasaVik.Core.Pipeline;
using BrasaVik.Core.Services;
using BrasaVik.Core.Workspaces;
using BrasaVik.Abstractions.Notifications;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Localization;
using BrasaVik.UI.Configuration;
using BrasaVik.UI.Services;
using BrasaVik.UI.Tray;
using BrasaVik.UI.ViewModels;
using BrasaVik.UI.ViewModels.Onboarding;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.UI.Views;
using BrasaVik.UI.Views.Onboarding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;

namespace BrasaVik.UI;

/// <summary>
/// Main application class for the Avalonia UI framework.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Gets the global service provider for accessing DI-registered services from XAML.
    /// </summary>
    public static ServiceProvider? Services { get; private set; } = null;

    /// <summary>
    /// Gets the global logging level switch that can be changed at runtime.
    /// </summary>
    public static LoggingLevelSwitch LogLevelSwitch { get; private set; } = null!;

    /// <summary>
    /// The container built at startup; the same object is published through the static Services
    /// property. OnDesktopExit disposes it and sets it to null, which is why most call sites read
    /// it with ?. and skip their work when it is null.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Created in SetupTrayIcon. It is disposed from the ShutdownRequested handler and again in
    /// OnDesktopExit, which also clears the field.
    /// </summary>
    private WindowsTrayController? _windowsTrayController;
    /// <summary>
    /// The single settings window. It stays null until the first CreateAndShowSettingsWindowAsync
    /// finishes its UI-thread block, and the navigation and dialog methods create it on demand
    /// while it is null. OnDesktopExit force-closes and clears it.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Created lazily by ShowCommandResult. Its Closed handler sets the field back to null, and a
    /// new window is built only while the field is null, so the field never holds more than one
    /// result window.
    /// </summary>
    private CommandResultWindow? _commandResultWindow;
    /// <summary>
    /// Re-entrancy flags for the three async void dialogs further down. Each is set on entry and
    /// cleared in a finally, so a second trigger while a dialog is open returns at once instead of
    /// stacking another window.
    /// </summary>
    private bool _tierGateDialogOpen = false;
    private bool _trialExpiredDialogOpen;
    private bool _modelLoadFailedDialogOpen;
    /// <summary>
    /// The permission setup window while it is open. Its Closing handler clears the field.
    /// RequestApplicationExit and OnDesktopExit close it, which completes the task the startup
    /// sequence is awaiting so that sequence can reach its shutdown check.
    /// </summary>
    private Window? _permissionDialog;
    /// <summary>
    /// volatile so that a write from any thread is seen by the reads between startup steps. Nothing
    /// in this class ever sets it back to false.
    /// </summary>
    private volatile bool _shutdownRequested;

    /// <summary>
    /// A second Serilog logger that only carries process statistics. It is created in
    /// InitializeLogging and disposed at the end of OnDesktopExit. It is static because the static
    /// InitializeLogging sets up the timer callback that writes to it.
    /// </summary>
    private static Serilog.ILogger? ProcessStatsLogger;

    /// <summary>
    /// Entry points into the Objective-C runtime library, used only on macOS code paths. The same
    /// native objc_msgSend is declared several times below with different managed signatures, so
    /// that each call shape marshals its arguments correctly.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string className);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string selectorName);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1);

    /// <summary>
    /// The byte array is marshalled as a pointer to its data for the length of the call, with the
    /// byte count passed as the second argument. It matches dataWithBytes:length:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_bytes(nint receiver, nint selector, byte[] arg1, nint arg2);

    /// <summary>
    /// Same native signature as the pointer overload, with its own name for integer arguments such
    /// as menu indexes and activation policy values.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_nint(nint receiver, nint selector, nint arg1);

    /// <summary>
    /// Used where the message returns an integer value, such as a count, a length, a BOOL or a
    /// modifier mask; the result is read as nint.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_nint_ret(nint receiver, nint selector);

    /// <summary>
    /// Marshals the string as a NUL-terminated UTF-8 buffer, which is the input
    /// stringWithUTF8String: expects.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_utf8(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1);

    /// <summary>
    /// Returns the method for a selector on a class, or zero when the class has no such instance
    /// method. SwizzleToNil and SwizzleToYes test for that zero before replacing anything.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_getInstanceMethod")]
    private static extern nint class_getInstanceMethod(nint cls, nint sel);

    /// <summary>
    /// Replaces the implementation for every instance of the class in the process and returns the
    /// previous implementation, which the callers here do not keep.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "method_setImplementation")]
    private static extern nint method_setImplementation(nint method, nint imp);

    /// <summary>
    /// Managed shape of the BOOL-returning replacement. Like every Objective-C method
    /// implementation it takes the receiver and the selector; both are ignored, and the BOOL comes
    /// back as a single byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte ReturnByteDelegate(nint self, nint sel);

    /// <summary>
    /// Managed shape of the object-returning replacement; a zero pointer is nil to the Objective-C
    /// caller.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ReturnPtrDelegate(nint self, nint sel);

    /// <summary>
    /// Kept in a static field so the delegate is never garbage-collected while Objective-C holds
    /// the function pointer made from it; a collected delegate would leave the swizzled methods
    /// pointing at freed code.
    /// </summary>
    private static readonly ReturnPtrDelegate ReturnNilDelegate = (_, _) => nint.Zero;
    /// <summary>
    /// Made once from the static delegate and handed to method_setImplementation. The pointer stays
    /// valid only as long as the delegate field keeps the delegate alive.
    /// </summary>
    private static readonly nint ReturnNilImp = Marshal.GetFunctionPointerForDelegate(ReturnNilDelegate);

    /// <summary>
    /// Same lifetime rule as the nil delegate: the static field keeps this callback alive for the
    /// whole process.
    /// </summary>
    private static readonly ReturnByteDelegate ReturnYesDelegate = (_, _) => 1;
    /// <summary>
    /// Same as ReturnNilImp, but for BOOL-returning selectors; the delegate above always returns 1.
    /// </summary>
    private static readonly nint ReturnYesImp = Marshal.GetFunctionPointerForDelegate(ReturnYesDelegate);

    /// <summary>
    /// Summarizes per-thread CPU for log readability: the concentration of CPU in the
    /// busiest threads and the top few by thread id + CPU.
    /// </summary>
    internal static string ThreadBreakdown(IReadOnlyList<ThreadCpuSample> top)
    {
        // An empty list, as when CPU was at or below 100% and no thread snapshot was taken, is
        // logged as n/a.
        if (top.Count == 0) return "n/a";
        // Each entry prints as tid, the native id and the CPU milliseconds with no decimals, for
        // example "tid 4242: 1530ms", joined by commas.
        var topList = string.Join(", ", top.Select(t => $"tid {t.NativeId}: {t.CpuMs:F0}ms"));
        // The P0 format prints whatever fraction ThreadCpuTracker.Concentration returns as a whole
        // percent, so 0.8 appears as about 80%.
        return $"concentration={ThreadCpuTracker.Concentration(top):P0} top=[{topList}]";
    }

    /// <summary>
    /// Initializes the application.
    /// </summary>
    public override void Initialize()
    {
        // Loads the XAML that belongs to this class, with its styles and resources, before the
        // Linux frame styles are appended. Styles added later win when both set the same property.
        AvaloniaXamlLoader.Load(this);

        // Add the window frame styles on Linux only.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Source is an absolute URI into the app's own asset bundle. The base URI only matters
            // for resolving relative references inside the included file.
            var baseUri = new Uri("avares://BrasaVik/Styles/");
            Styles.Add(new StyleInclude(baseUri)
            {
                Source = new Uri("avares://BrasaVik/Styles/LinuxWindowFrame.axaml")
            });
        }
    }

    /// <summary>
    /// Called when the Avalonia framework has completed initialization.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Logging is configured first, so that everything after it, the forwarder path included,
        // can write to the log. It also starts the CPU sampling timer, which therefore runs in a
        // forwarder process as well.
        InitializeLogging();

        // Global UI-thread exception handler: log and mark as handled.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
        {
            // Setting Handled keeps the dispatcher running after an exception escapes a UI-thread
            // callback. The failing operation is abandoned and only the error is logged.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Serilog.Log.Error(e.Exception, "Unhandled exception on UI thread");
                e.Handled = true;
            };
        }

        // A second instance only relays a protocol URI to the first one and then exits; it never
        // builds the main service provider or any windows.
        if (Program.IsSecondInstanceForwarder)
        {
            // Captured by SendAndShutdown and by the timeout below, which both use it to end this
            // process.
            var forwarderDt = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (forwarderDt is not null)
            {
                Serilog.Log.Information("Starting as second-instance deep-link forwarder");

                // Shared by SendAndShutdown and the 30-second timeout. Once a URI has been
                // forwarded, the timeout leaves the exit to the Shutdown call that SendAndShutdown
                // already posted.
                var forwarded = false;

                void SendAndShutdown(Uri uri)
                {
                    // A URI can arrive through both the activation event and the platform handler,
                    // so only the first one is forwarded.
                    if (forwarded) return;
                    forwarded = true;
                    // The URI is passed on as its string form; this process does not handle it
                    // itself.
                    var uriString = uri.ToString();
                    Serilog.Log.Information("Forwarder received protocol URI: {Uri}", uriString);
                    SingleInstanceGuard.SendProtocolUriToExistingInstance(uriString);
                    // Shutdown is posted rather than called directly, so it runs after the current
                    // handler returns.
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        () => forwarderDt.Shutdown(), Avalonia.Threading.DispatcherPriority.Background);
                }

                // Avalonia exposes URI activation through the optional IActivatableLifetime
                // feature. When the platform lacks that feature the cast yields null, and only the
                // platform deep-link handler below can deliver the URI.
                var activatable = Application.Current?.TryGetFeature(
                    typeof(IActivatableLifetime)) as IActivatableLifetime;
                if (activatable is not null)
                    activatable.Activated += (_, activationArgs) =>
                    {
                        // Only OpenUri protocol activations are forwarded. Other activation kinds
                        // are ignored, so they neither forward anything nor shut down.
                        if (activationArgs is ProtocolActivatedEventArgs protocolArgs
                            && protocolArgs.Kind == ActivationKind.OpenUri)
                            SendAndShutdown(protocolArgs.Uri);
                    };

                try
                {
                    // A minimal container with only logging and the platform deep-link handler. It
                    // exists to obtain IDeepLinkHandler without building the full application
                    // services.
                    var forwarderServices = new ServiceCollection();
                    forwarderServices.AddLogging(b => b.AddSerilog());
                    ServiceConfiguration.ConfigurePlatformDeepLinkHandler(forwarderServices);
                    var forwarderHandler = forwarderServices.BuildServiceProvider()
                        .GetService<IDeepLinkHandler>();
                    // Platforms that register no handler yield null here and rely on the
                    // activation event alone.
                    if (forwarderHandler is not null)
                    {
                        // The subscription comes before Register, so a URI raised as soon as
                        // registration happens still reaches SendAndShutdown.
                        forwarderHandler.DeepLinkReceived += SendAndShutdown;
                        forwarderHandler.Register();
                        Serilog.Log.Information("Second-instance forwarder: Carbon AE handler registered");
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; the activation event and the 30-second
                    // timeout still apply.
                    Serilog.Log.Warning(ex, "Second-instance forwarder: failed to register Carbon AE handler");
                }

                // Safety net: if no URI arrives within 30 seconds, the forwarder shuts itself
                // down.
                _ = Task.Delay(30_000).ContinueWith(_ =>
                {
                    // The Task.Delay continuation runs on the thread pool, so the check and the
                    // Shutdown call are posted back to the UI thread.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // If a URI was forwarded, its own posted Shutdown ends the process.
                        // Otherwise the forwarder ends here without having relayed anything.
                        if (!forwarded)
                            forwarderDt.Shutdown();
                    }, Avalonia.Threading.DispatcherPriority.Background);
                });

                // This return skips all normal startup below it.
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // No desktop lifetime: fall through to normal startup so the app at least opens.
        }

        // Must run before any window exists, because the patched classes back the native windows.
        PatchAvnViewAccessibility();

        // A missing embedded prompt is fatal; startup throws here before the service provider is
        // built.
        var missingPrompts = PromptLoader.VerifyAll();
        // VerifyAll returns the names of the missing prompts; an empty list lets startup continue.
        if (missingPrompts.Count > 0)
        {
            // The message lists every missing prompt name, separated by commas.
            throw new InvalidOperationException(
                "BrasaVik cannot start — the following embedded prompts are missing from " +
                $"BrasaVik.Abstractions.dll: {string.Join(", ", missingPrompts)}. " +
                "Run scripts/sync-prompts.sh from the brasavik repo root, then rebuild.");
        }

        // Runs synchronously before the container is built, so services only ever see migrated
        // user data.
        UserDataMigrationService.RunSync(msg => Serilog.Log.Information(msg));

        // Setup dependency injection
        var services = new ServiceCollection();
        // Registers all application services before the provider is built. No service is resolved
        // before this point except through the migration step above, which does not use the
        // container.
        ServiceConfiguration.ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
        // The static Services property exposes the same provider to XAML and to code without an
        // App reference, such as the static CPU timer callback and EnsureDeviceRegisteredAsync.
        Services = _serviceProvider;

        // Fire orphaned-upload recovery + diagnostics-journal recovery in background —
        // neither blocks startup.
        _ = Task.Run(async () =>
        {
            try
            {
                // Resolved inside the task, so a failure to construct the service is caught and
                // logged here and does not break startup.
                var history = _serviceProvider.GetRequiredService<ITransactionHistoryService>();
                // Only uploads older than 60 seconds before startup are treated as orphaned, which
                // leaves any upload begun in the last minute alone.
                var cutoff = DateTime.UtcNow.AddSeconds(-60);
                // Returns how many records were changed; a result of zero writes no log line.
                var demoted = await history.DemoteOrphanedUploadsAsync(cutoff);
                if (demoted > 0)
                    Serilog.Log.Information("Plan 018: demoted {Count} orphaned Uploading records to FailedUpload", demoted);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Plan 018: orphan recovery failed at startup");
            }
        });

        // The work is synchronous, so a plain Task.Run delegate is enough. It still moves the
        // journal check off the UI thread.
        _ = Task.Run(() =>
        {
            try
            {
                var recovery = _serviceProvider.GetRequiredService<DiagnosticJournalRecovery>();
                // null means no interrupted diagnostic session was found, and no balloon is shown.
                var recovered = recovery.CheckForOrphanedSession();
                if (recovered is not null)
                {
                    // Each of the balloon's two actions starts its work on the thread pool. The
                    // closures keep recovery and recovered alive for as long as the actions can
                    // still be invoked.
                    _serviceProvider.GetRequiredService<IBalloonNotificationService>().Show(
                        new BalloonNotification(
                            Title: "Diagnostic test interrupted",
                            Subtitle: "Your last diagnostic test didn't finish. Send the partial report to support?",
                            IconData: null,
                            Severity: BalloonSeverity.Warning,
                            AutoDismissAfter: TimeSpan.FromSeconds(30),
                            Actions: new[]
                            {
                                new BalloonAction("Send report", () =>
                                    _ = Task.Run(async () =>
                                    {
                                        // Only the outcome is logged; Discard is not called after
                                        // a send, whether it succeeds or fails.
                                        var ok = await recovery.SendRecoveredAsync(recovered);
                                        Serilog.Log.Information("Recovered diagnostic send {Result}",
                                            ok ? "succeeded" : "failed (journal kept for retry)");
                                    })),
                                new BalloonAction("Discard", () =>
                                    _ = Task.Run(() => recovery.Discard(recovered)))
                            },
                            false));
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Diagnostic journal recovery failed at startup");
            }
        });

        try
        {
            // A failure to start the retry queue is logged and startup continues.
            _serviceProvider.GetRequiredService<UploadRetryQueue>().Start();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Plan 018: failed to start UploadRetryQueue");
        }

        // Must run before any window is created, so the first UI appears in the user's language
        // and theme.
        InitializeLocalization(_serviceProvider);

        // Environment.GetCommandLineArgs puts the executable path at index 0. The same array is
        // scanned again for --url in InitializeDeepLinkHandler.
        var args = Environment.GetCommandLineArgs();
        // The flag is matched case-insensitively anywhere in the arguments. It only takes effect
        // when a PipelineDebugCapture is registered.
        if (args.Contains("--debug-vad", StringComparer.OrdinalIgnoreCase))
        {
            var capture = _serviceProvider.GetService<PipelineDebugCapture>();
            if (capture is not null)
                capture.IsEnabled = true;
        }

        try
        {
            // Retention is passed to the history service once at startup from the saved settings.
            // A later change to the setting is not applied by this method.
            var recHistService = _serviceProvider.GetService<IRecordingHistoryService>();
            if (recHistService is not null)
            {
                // LoadSync is used because this part of OnFrameworkInitializationCompleted is
                // synchronous.
                var configSettings = _serviceProvider.GetRequiredService<ISettingsService>().LoadSync();
                recHistService.RetentionDays = configSettings.Recording.RecordingRetention.ToDays();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to apply recording retention at startup");
        }

        // Runs after the container and localization exist, so a --url argument is handled with all
        // services available.
        InitializeDeepLinkHandler(_serviceProvider, args);

        var modelLifecycleMgr = _serviceProvider.GetService<IModelLifecycleManager>();
        if (modelLifecycleMgr is not null)
        {
            modelLifecycleMgr.ModelLoadFailed += (_, e) =>
            {
                // Load failures can be reported from background warm-up tasks, so the dialog is
                // posted to the UI thread. ShowModelLoadFailedDialog drops new reports while one
                // dialog is open.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowModelLoadFailedDialog(e));
            };
        }

        // Desktop application lifetime — the only supported host
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With OnExplicitShutdown, closing or hiding the settings window never ends the app;
            // only an explicit Shutdown call does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // When Program.InstanceGuard is null, neither second-instance activation nor relayed
            // URIs are handled.
            if (Program.InstanceGuard is not null)
            {
                Program.InstanceGuard.ActivationRequested += () =>
                {
                    Serilog.Log.Information("Second instance detected — activating existing window");
                    // Posting keeps the window work on the UI thread, whatever thread raises the
                    // event.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowSettingsWindow());
                };

                Program.InstanceGuard.ProtocolUriReceived += uri =>
                {
                    Serilog.Log.Information("Protocol URI received via named pipe: {Uri}", uri);
                    // HandleDeepLinkAsync only checks the URI, logs and starts a background task,
                    // so it is called directly from this event without posting.
                    HandleDeepLinkAsync(uri, _serviceProvider);
                };
            }

            // Setup tray icon
            SetupTrayIcon(desktop);

            // On macOS, set dock icon and patch app menu after the runtime is fully initialized.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // The dock icon is set right away and then again after 500 ms in the posted block
                // below.
                SetMacOSDockIcon();

                // Re-apply the dock icon and localize the app menu shortly after startup.
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    await Task.Delay(500);
                    SetMacOSDockIcon();
                    // This is the only call to UpdateMacOSAppMenuLanguage in the class, so the
                    // menu titles follow the language selected at startup.
                    var loc = _serviceProvider.GetRequiredService<ILocalizationService>();
                    UpdateMacOSAppMenuLanguage(loc);
                });
            }

            // Startup sequence on the UI thread; each step stops if shutdown was requested.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // The steps are awaited in order. The permission dialog uses the settings window
                // as its owner when that window exists, and background services start only after
                // onboarding and permissions are done.
                await CreateAndShowSettingsWindowAsync();

                if (_shutdownRequested) return;

                await CheckAndShowOnboardingAsync();

                if (_shutdownRequested) return;

                await CheckRequiredPermissionsAsync();

                if (_shutdownRequested) return;

                // Model downloads, device registration and the sync tasks therefore begin only
                // after the first-run dialogs have closed.
                await InitializeBackgroundServicesAsync();
            });

            // Handle shutdown — save settings and persist data
            desktop.Exit += OnDesktopExit;
        }

        // Reached on the normal path and also when there is no desktop lifetime.
        base.OnFrameworkInitializationCompleted();
    }

    private async Task CreateAndShowSettingsWindowAsync()
    {
        try
        {
            var settingsVm = _serviceProvider!.GetRequiredService<SettingsViewModel>();
            // The view model loads the saved settings before any window binds to it.
            await settingsVm.LoadSettingsAsync();

            // The Home page's start action runs the main view model's recording command. If
            // MainViewModel cannot be resolved, the action does nothing.
            settingsVm.Home.StartDictationRequested = () =>
            {
                var mainVm = _serviceProvider?.GetService<MainViewModel>();
                if (mainVm is null) return;
                mainVm.StartRecordingCommand.Execute(null);
            };

            // Read before the window is built, because it decides whether the window is shown and
            // whether models are warmed up.
            var startMinimized = settingsVm.General.StartMinimized;

            // The handler hops to the thread pool and then back onto the UI thread, so the
            // onboarding window is shown outside the event that raised it.
            settingsVm.General.Rerequested += (_, _) =>
            {
                // Task.Run lets the handler return at once. InvokeAsync then queues onboarding on
                // the UI thread and waits, inside that background task, for the wizard to finish.
                _ = Task.Run(async () =>
                {
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await ShowOnboardingAsync();
                    });
                });
            };

            // InvokeAsync keeps window construction on the UI thread even if this method resumed
            // on another thread after LoadSettingsAsync.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The cursor provider is optional; null goes to the window when none is
                // registered.
                var cursorProvider = _serviceProvider?.GetService<ICursorPositionProvider>();
                _settingsWindow = new SettingsWindow(cursorProvider) { DataContext = settingsVm };
                // These two handlers toggle the macOS dock icon as the window hides and shows.
                _settingsWindow.WindowHidden += OnSettingsWindowHidden;
                _settingsWindow.WindowShown += OnSettingsWindowShown;
                _settingsWindow.Activated += (_, _) =>
                {
                    try
                    {
                        // Every activation of the settings window tells the retry queue that focus
                        // was gained. Its failures are logged and never block the activation.
                        _serviceProvider?.GetService<UploadRetryQueue>()?.OnFocusGained();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "UploadRetryQueue.OnFocusGained failed");
                    }
                };

                if (!startMinimized)
                {
                    _settingsWindow.Show();
                }
                else
                {
                    // When starting minimized on macOS, the dock icon is hidden so the app stays
                    // tray-only until the window is shown.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        SetMacOSDockVisibility(false);
                    }
                }
            });

            Serilog.Log.Information("Settings window created, startMinimized={StartMinimized}", startMinimized);

            // Warm-up is deferred when starting minimized; ShowSettingsWindow triggers it later.
            if (!startMinimized)
            {
                // Warm-up runs in the background; this method does not wait for it.
                WarmUpModelsAndAudio();
            }
        }
        catch (Exception ex)
        {
            // A failure leaves _settingsWindow null, and later callers such as ShowSettingsWindow
            // then try to create the window again.
            Serilog.Log.Error(ex, "Failed to create settings window");
        }
    }

    /// <summary>
    /// False while the window has not been created.
    /// </summary>
    public bool IsSettingsWindowVisible => _settingsWindow?.IsVisible ?? false;

    /// <summary>
    /// Dimming is applied only to a visible window; the call does nothing while the window is
    /// hidden or not yet created.
    /// </summary>
    public void ShowSettingsWindowDimming()
    {
        if (_settingsWindow is { IsVisible: true })
            _settingsWindow.ShowDimming();
    }

    /// <summary>
    /// Same rule as ShowSettingsWindowDimming: a hidden or missing window is left alone.
    /// </summary>
    public void HideSettingsWindowDimming()
    {
        if (_settingsWindow is { IsVisible: true })
            _settingsWindow.HideDimming();
    }

    public void OrderSettingsWindowBack()
    {
        // Posted, so any thread may call it. The native call is made only on macOS and only while
        // the window is visible.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_settingsWindow?.IsVisible == true && RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var platformHandle = _settingsWindow.TryGetPlatformHandle();
                // A missing platform handle or a zero native pointer skips the native call.
                if (platformHandle is not null && platformHandle.Handle != nint.Zero)
                {
                    // Sends the native orderBack: message, which moves the window behind others
                    // without hiding it.
                    var orderBackSelector = sel_registerName("orderBack:");
                    objc_msgSend(platformHandle.Handle, orderBackSelector, nint.Zero);
                }
            }
        });
    }

    /// <summary>
    /// Shows the text in one reusable result window and creates that window on first use.
    /// </summary>
    public void ShowCommandResult(string text)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_commandResultWindow is null)
            {
                var clipboardService = _serviceProvider?.GetService<IClipboardService>();
                // The view model gets the clipboard service if one is registered, and null
                // otherwise.
                _commandResultWindow = new CommandResultWindow
                {
                    DataContext = new CommandResultViewModel(clipboardService),
                };
                // Clearing the field on close makes the next call build a new window instead of
                // reusing a closed one.
                _commandResultWindow.Closed += (_, _) => _commandResultWindow = null;
            }

            ((CommandResultViewModel)_commandResultWindow.DataContext!).SetResult(text);

            // Show runs only when the window is hidden. Activate runs every time, to bring an
            // already open window to the front with the new result.
            if (!_commandResultWindow.IsVisible)
                _commandResultWindow.Show();

            _commandResultWindow.Activate();
        });
    }

    public void ShowSettingsWindow()
    {
        // The window work is posted to the UI thread, while the warm-up below starts at once on
        // the calling thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_settingsWindow is not null)
            {
                // An existing window, hidden or visible, is shown again rather than rebuilt.
                _settingsWindow.ShowAndActivate();
            }
            else
            {
                // Only reached before the first window exists; the window is not created twice
                // because the field is set once the build finishes.
                _ = CreateAndShowSettingsWindowAsync();
            }
        });

        // Runs on every call, even when the window was already open, so repeated calls each start
        // their own warm-up task.
        WarmUpModelsAndAudio();
    }

    public void ShowSettingsWindowAtHistory()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // Waits for the window to be built before choosing the tab.
            if (_settingsWindow is null)
                await CreateAndShowSettingsWindowAsync();
            else
                _settingsWindow.ShowAndActivate();

            // The pattern also covers a failed creation that left the field null; in that case no
            // tab is selected.
            if (_settingsWindow?.DataContext is SettingsViewModel vm)
                vm.SelectedTabIndex = 3; // Transcription History
        });

        // Warm-up starts before the posted block has run.
        WarmUpModelsAndAudio();
    }

    public void ShowVoiceCommandsManager()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // A missing account counts as "free"; only the "pro" and "perpetual" tiers can open
            // the voice commands manager.
            var tier = _serviceProvider?.GetService<ISettingsService>()
                ?.LoadSync().PlatformAccount?.Tier ?? "free";

            // Tier values are compared exactly, so case matters: "Pro" would be treated like free.
            if (tier != "pro" && tier != "perpetual")
            {
                // Users without the pro or perpetual tier see the settings window with a notice
                // over it instead of the manager. A null window ends the flow without the notice.
                var win = await ShowSettingsOnVoiceCommandsTabAsync();
                if (win is null) return;
                var loc = _serviceProvider?.GetService<ILocalizationService>();
                // Each string falls back to an English literal when no localization service is
                // registered or GetString returns null.
                await ConfirmationDialog.ShowAsync(
                    win,
                    loc?.GetString("settings.commandMappings.import.proRequiredTitle") ?? "Pro required",
                    loc?.GetString("tray.manageVoiceCommands.proRequiredMessage") ?? "Voice commands require a Pro subscription or Perpetual license.",
                    loc?.GetString("common.ok") ?? "OK",
                    showCancel: false);
                return;
            }

            // The manager opens through HandsFreeSettingsViewModel's command; CanExecute is
            // checked so a disabled command is not run.
            var vm = _serviceProvider?.GetService<HandsFreeSettingsViewModel>();
            if (vm is null)
            {
                Log.Warning("Manage Voice Commands: HandsFreeSettingsViewModel unavailable — falling back to the settings window");
                await ShowSettingsOnVoiceCommandsTabAsync();
                return;
            }
            if (vm.ManageCommandMappingsCommand.CanExecute(null))
                vm.ManageCommandMappingsCommand.Execute(null);
        });

        // Warm-up is started before the posted tier check runs, so it also starts for users who
        // are then shown the Pro notice.
        WarmUpModelsAndAudio();
    }

    /// <summary>
    /// Returns the window so the caller can use it as the owner of a notice, or null if creation
    /// failed.
    /// </summary>
    private async Task<SettingsWindow?> ShowSettingsOnVoiceCommandsTabAsync()
    {
        if (_settingsWindow is null)
        {
            await CreateAndShowSettingsWindowAsync();
        }
        else
        {
            _settingsWindow.ShowAndActivate();
        }

        // Index 4 is the tab that NavigateToHandsFreeSettings also selects.
        if (_settingsWindow?.DataContext is SettingsViewModel vm)
            vm.SelectedTabIndex = 4; // Hands-Free tab

        return _settingsWindow;
    }

    /// <summary>
    /// Fire-and-forget; failures are only logged. It marks activity first, then loads the ASR and
    /// LLM models one after the other.
    /// </summary>
    private void WarmUpModelsAndAudio()
    {
        // All the work runs on the thread pool, so callers such as tray clicks return at once.
        _ = Task.Run(async () =>
        {
            try
            {
                // Both services are optional, and any step whose service is missing is skipped.
                var lifecycleManager = _serviceProvider?.GetService<IModelLifecycleManager>();
                var orchestrator = _serviceProvider?.GetService<IPipelineOrchestrator>();

                if (lifecycleManager is not null)
                {
                    lifecycleManager.RecordActivity();
                    // An exception from either load jumps to the catch, which skips every step
                    // after it, the audio warm-up included.
                    await lifecycleManager.EnsureLoadedAsync(ManagedModelKind.Whisper);
                    await lifecycleManager.EnsureLoadedAsync(ManagedModelKind.Llm);
                    Serilog.Log.Information("Model warm-up triggered by user interaction");
                }

                // Audio is warmed only when the pipeline is idle, so an ongoing recording is not
                // disturbed.
                if (orchestrator is not null && orchestrator.CurrentState == PipelineState.Idle)
                {
                    await orchestrator.WarmUpAudioAsync();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Background model warm-up failed (non-fatal)");
            }
        });
    }

    private async Task CheckAndShowOnboardingAsync()
    {
        try
        {
            var settingsService = _serviceProvider!.GetRequiredService<ISettingsService>();
            // A settings load failure lands in the catch below, and the wizard is skipped for this
            // launch only, because nothing was saved.
            var settings = await settingsService.LoadAsync();

            if (settings.HasCompletedOnboarding)
                return;

            await ShowOnboardingAsync(settingsService);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Onboarding check failed — skipping wizard (non-fatal)");
        }
    }

    /// <summary>
    /// Onboarding is marked complete even when the wizard is closed without finishing, so it is not
    /// shown again on the next launch.
    /// </summary>
    private async Task ShowOnboardingAsync(ISettingsService? settingsService = null)
    {
        // Startup passes the service it already has. The Rerequested handler passes nothing, so
        // the service is resolved here instead.
        settingsService ??= _serviceProvider!.GetRequiredService<ISettingsService>();

        var vm = _serviceProvider!.GetRequiredService<OnboardingViewModel>();
        // The wizard's model list is loaded with the currently saved ASR model id.
        await vm.LoadModelsAsync((await settingsService.LoadAsync()).SelectedAsrModelId);
        var window = new OnboardingWindow(vm);
        // completed reports whether the wizard was finished. Only the model and industry steps
        // below depend on it.
        var completed = await window.ShowAndWaitAsync();

        // Settings are read again after the wizard, so the fields set here are applied to the
        // latest saved values.
        var settings = await settingsService.LoadAsync();
        settings.HasCompletedOnboarding = true;
        // The speech model picked on the model step becomes the dictation model.
        if (completed && vm.SelectedSpeechModelId is { } asrId)
        {
            settings.SelectedAsrModelId = asrId;
            // WhisperModel changes only when the id parses as a WhisperModelSize name, matched
            // case-insensitively. Otherwise only the two id fields change.
            if (Enum.TryParse<WhisperModelSize>(asrId, true, out var size)) settings.WhisperModel = size;
            settings.ActiveSpeechRecognitionModelId = ViewModels.Settings.OnDeviceModelId.ForWhisper(asrId);
        }

        if (completed)
        {
            // The industry is sent only when the wizard was completed, and this happens before the
            // settings save below.
            await TryUpdateBackendIndustryAsync(vm.SelectedIndustry, vm.CustomIndustry);
        }

        // Saved with change kind All, because the onboarding flag and up to three model fields may
        // have changed together.
        await settingsService.SaveAsync(
            settings,
            savedBy: "System",
            changeKind: SettingsChangeKind.All,
            caller: "ShowOnboardingAsync");
    }

    private async Task TryUpdateBackendIndustryAsync(string? industry, string? customIndustry)
    {
        // A null or empty industry sends nothing.
        if (string.IsNullOrEmpty(industry)) return;
        // Every failure below, network errors included, is logged at Debug level only, so
        // onboarding finishes regardless.
        try
        {
            var settings = await _serviceProvider!.GetRequiredService<ISettingsService>().LoadAsync();
            // Only registered devices call the backend; the base URL follows the account's API
            // environment.
            if (settings.PlatformAccount?.IsDeviceRegistered != true) return;

            var httpFactory = _serviceProvider!.GetService<IHttpClientFactory>();
            // Without an HTTP client factory the industry is not sent, and nothing is logged.
            if (httpFactory is null) return;

            var client = httpFactory.CreateClient("BrasaVikPlatform");
            // The base address is resolved from the account's stored API environment and assigned
            // to the named client on each call.
            var apiBaseUrl = ApiEnvironmentConfig.GetApiBaseUrl(
                ApiEnvironmentConfig.Resolve(settings.PlatformAccount.ApiEnvironment));
            client.BaseAddress = new Uri(apiBaseUrl);

            // "other" with custom text " Legal " is sent as "other:Legal"; "other" with blank
            // custom text is sent as plain "other".
            var industryValue = industry == "other" && !string.IsNullOrWhiteSpace(customIndustry)
                ? $"other:{customIndustry.Trim()}"
                : industry;

            // A PATCH to the account endpoint with a JSON body holding a single industry property.
            // The relative path is joined to the base address set above.
            using var req = new HttpRequestMessage(HttpMethod.Patch, "v1/platform/auth/me")
            {
                Content = JsonContent.Create(new { industry = industryValue })
            };
            using var resp = await client.SendAsync(req);

            Log.Debug("Industry '{Industry}' persisted to backend", industryValue);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "TryUpdateBackendIndustryAsync failed (non-fatal)");
        }
    }

    /// <summary>
    /// On macOS, hiding the settings window also removes the dock icon.
    /// </summary>
    private void OnSettingsWindowHidden()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            SetMacOSDockVisibility(false);
        }
    }

    /// <summary>
    /// On macOS, showing the window makes the dock icon visible again and sets its image again.
    /// </summary>
    private void OnSettingsWindowShown()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            SetMacOSDockVisibility(true);
            SetMacOSDockIcon();
        }
    }

    private void InitializeDeepLinkHandler(ServiceProvider serviceProvider, string[] args)
    {
        // Whether a handler exists depends on what the platform registered. Without one, a --url
        // argument is ignored as well.
        var deepLinkHandler = serviceProvider.GetService<IDeepLinkHandler>();
        if (deepLinkHandler is null)
        {
            Log.Debug("No IDeepLinkHandler registered for this platform — deep link support unavailable");
            return;
        }

        // URIs raised by the handler and the one found on the command line both end up in
        // HandleDeepLinkAsync.
        deepLinkHandler.DeepLinkReceived += uri => HandleDeepLinkAsync(uri, serviceProvider);
        deepLinkHandler.Register();

        // Stops one short of the end so that args[i + 1] always exists. Only the first valid
        // brasavik URI after "--url" is handled.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (!args[i].Equals("--url", StringComparison.OrdinalIgnoreCase))
                continue;

            // A value that is not an absolute URI, or that has another scheme, is skipped, and the
            // search goes on with any later --url pair.
            if (Uri.TryCreate(args[i + 1], UriKind.Absolute, out var uri)
                && uri.Scheme.Equals("brasavik", StringComparison.OrdinalIgnoreCase))
            {
                Log.Information("Handling deep link from command-line argument: {Uri}", uri);
                // The command-line URI goes through the handler's HandleUri rather than straight
                // to HandleDeepLinkAsync.
                deepLinkHandler.HandleUri(uri);
                return;
            }
        }
    }

    /// <summary>
    /// Despite its name the method is synchronous: it returns void and only starts a background
    /// task for the single route it recognizes.
    /// </summary>
    private void HandleDeepLinkAsync(Uri uri, ServiceProvider serviceProvider)
    {
        // URIs also arrive from the instance guard without any filtering there, so the scheme is
        // checked here for every source.
        if (!uri.Scheme.Equals("brasavik", StringComparison.OrdinalIgnoreCase))
        {
            Log.Warning("Received deep link with unexpected scheme: {Uri}", uri);
            return;
        }

        var host = uri.Host;
        var path = uri.AbsolutePath.TrimStart('/');

        if (host.Equals("auth", StringComparison.OrdinalIgnoreCase) &&
            path.Equals("callback", StringComparison.OrdinalIgnoreCase))
        {
            // The whole URI, query included, is passed to the auth service.
            var authService = serviceProvider.GetService<IPlatformAuthService>();
            if (authService is null)
            {
                Log.Warning("IPlatformAuthService not available for auth callback");
                return;
            }

            Log.Information("Routing auth callback deep link to IPlatformAuthService (host={Host})", host);
            // Runs off the UI thread, and any exception is logged so it cannot escape an
            // unobserved task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await authService.HandleAuthCallbackAsync(uri);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error handling auth callback deep link");
                }
            });
            return;
        }

        // Any other host and path pair is only logged.
        Log.Warning("Received unrecognized deep link URI: {Uri}", uri);
    }

    private static void InitializeLogging()
    {
        var logDir = LogPaths.LogDirectory;
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(logDir);

        // The switch sets the global minimum level and can be changed at runtime. It starts at
        // Warning, so Information messages are dropped until the level is lowered.
        LogLevelSwitch = new LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information);
        // The LoggingLevelSwitch object is shared through the static LogLevelSwitch property, so
        // setting MinimumLevel at runtime changes the global filter without rebuilding the logger.
        LogLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Warning;
        // Lets console output keep its ANSI colours when it is redirected. The logger built next
        // writes to the console, to a daily rolling file kept for seven files and to the in-app
        // verbose log sink. The HTTP client sources are fixed at Warning. Because rolling on size
        // is off, a file that reaches 1 GiB gets no more events until the next day's file starts.
        Environment.SetEnvironmentVariable("DOTNET_SYSTEM_CONSOLE_ALLOW_ANSI_COLOR_REDIRECTION", "true");
        // Each sink accepts Verbose, which leaves the level switch as the only filter.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LogLevelSwitch)
            .MinimumLevel.Override("System.Net.Http.HttpClient", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Extensions.Http", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                theme: Serilog.Sinks.SystemConsole.Themes.SystemConsoleTheme.Literate)
            .WriteTo.File(
                Path.Combine(logDir, "brasavik-.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_073_741_824,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 7,
                rollOnFileSizeLimit: false)
            .WriteTo.Sink(VerboseLogWindow.Sink, Serilog.Events.LogEventLevel.Verbose)
            .CreateLogger();

        // A separate logger at Debug level that the runtime switch does not control, so process
        // statistics are always written to their own file.
        ProcessStatsLogger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                theme: Serilog.Sinks.SystemConsole.Themes.SystemConsoleTheme.Literate)
            .WriteTo.File(
                Path.Combine(logDir, "brasavik-stats-.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_073_741_824,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 7,
                rollOnFileSizeLimit: false)
            .CreateLogger();

        Log.Information("BrasaVik starting up");

        // The Process object is captured by the timer closure and refreshed on each tick rather
        // than fetched again.
        var process = Process.GetCurrentProcess();
        // lastCpu and lastWall hold the previous sample. Each tick measures the change since them
        // and then overwrites them.
        var lastCpu = process.TotalProcessorTime;
        var lastWall = DateTime.UtcNow;
        // The logical processor count, used only for the cores figure logged next to each
        // percentage.
        var coreCount = Environment.ProcessorCount;
        // SamplePercent returning null is logged as n/a in the stats line.
        var systemCpu = new SystemCpuSampler();
        // topN: 5 limits how many threads the tracker reports in each sample.
        var threadCpu = new ThreadCpuTracker(topN: 5);
        // Time the current run of samples above 100% began; null while no such run is in progress.
        DateTime? rawHighCpuSince = null;
        // Restart rule: above 100% (one full core) for 15 minutes while the active-work flag is
        // off. The 60-second argument is passed through to CpuWatchdog.
        var watchdog = new CpuWatchdog(100.0, TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(60), lastWall);
        // Samples every 900,000 ms (15 minutes), so each CPU figure is an average over that whole
        // interval.
        var cpuTimer = new System.Timers.Timer(900_000);

        // System.Timers.Timer raises Elapsed on a thread-pool thread, so this callback reads
        // services through the static Services property and touches no UI objects.
        cpuTimer.Elapsed += (_, _) =>
        {
            try
            {
                // Refresh drops cached process data, so TotalProcessorTime, WorkingSet64 and
                // Threads are read fresh on this tick.
                process.Refresh();
                var now = DateTime.UtcNow;
                var currentCpu = process.TotalProcessorTime;
                // CPU percent is process CPU time over wall time and counts all cores, so 100%
                // equals one full core. For example, 1,800,000 ms of CPU over a 900,000 ms
                // interval gives 200%, logged as 2.0 cores.
                var elapsedWallMs = (now - lastWall).TotalMilliseconds;
                var elapsedCpuMs = (currentCpu - lastCpu).TotalMilliseconds;
                // A zero or negative wall interval yields 0% instead of dividing by zero.
                var cpuPercent = elapsedWallMs > 0 ? (elapsedCpuMs / elapsedWallMs) * 100.0 : 0;
                // The baseline moves forward on every tick, so each reading covers only the last
                // interval.
                lastCpu = currentCpu;
                lastWall = now;

                // Per-interval metrics go to a separate stats log file.
                ProcessStatsLogger?.Debug(
                    "Process stats: CPU={Cpu:F1}% ({Cores:F1}/{TotalCores} cores) | " +
                    "System CPU={SysCpu} | Mem={Mem:F1}MB | GCHeap={Heap:F1}MB | GC: g0={G0} g1={G1} g2={G2}",
                    cpuPercent, cpuPercent / 100.0, coreCount,
                    systemCpu.SamplePercent() is { } sc ? $"{sc:F1}% ({sc / 100.0:F1}/{coreCount} cores)" : "n/a",
                    process.WorkingSet64 / (1024.0 * 1024.0),
                    GC.GetTotalMemory(false) / (1024.0 * 1024.0),
                    GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));

                // Known activity that explains high CPU: pipeline work, file transcription,
                // meeting recording, media playing while the wake word listens, or a benign
                // wake-word decode load.
                var pipelineState = Services?.GetService<IPipelineOrchestrator>()?.CurrentState;
                // Listening, injecting and processing count as pipeline work; Idle and any other
                // state do not.
                var pipelineActive = pipelineState is PipelineState.Listening
                                                   or PipelineState.Injecting
                                                   or PipelineState.Processing;
                // == true turns a missing service, whose ?. result is null, into false.
                var transcribing = Services?.GetService<IFileImportTranscriptionService>()?.IsTranscribing == true;
                var meetingState = Services?.GetService<IRecordingSessionManager>()?.State;
                // A paused meeting still counts as active work.
                var meetingActive = meetingState is MeetingState.Recording or MeetingState.Paused;
                var wakeWordService = Services?.GetService<IWakeWordService>();
                var wakeWordListening = wakeWordService?.State == WakeWordState.Listening;
                // Media playback counts as active work only while the wake-word listener is also
                // running; playback on its own does not.
                var mediaBleeding = wakeWordListening
                    && Services?.GetService<IMediaPlaybackMonitor>()?.IsPlaying == true;
                // Counts consecutive high samples only; one sample at or below 100% resets the
                // streak to zero.
                if (cpuPercent > 100.0)
                    rawHighCpuSince ??= now;
                else
                    rawHighCpuSince = null;
                // With one sample every 15 minutes, a run that began two ticks ago gives 30
                // minutes here; with no run in progress it is zero.
                var sustainedRawHigh = rawHighCpuSince is null ? TimeSpan.Zero : now - rawHighCpuSince.Value;
                // The length of the high-CPU streak is passed in so the wake-word check can tell a
                // short decode burst from sustained load.
                var wakeWordDecoding = WakeWordCpuActivity.IsBenignDecodeLoad(
                    wakeWordListening, wakeWordService?.LastSpeechDecodeUtc, now, sustainedRawHigh);
                // This flag ORs every known-activity signal and is what the watchdog receives as
                // its active-work argument.
                var isActiveWork = pipelineActive || transcribing || meetingActive
                             || mediaBleeding || wakeWordDecoding;

                // Per-thread CPU attribution, sampled only while CPU is high.
                IReadOnlyList<ThreadCpuSample> topThreads = Array.Empty<ThreadCpuSample>();
                // Per-thread times are only read while CPU is above 100%, because walking every
                // thread is costly.
                if (cpuPercent > 100.0)
                {
                    try
                    {
                        // Pairs each thread's id with its cumulative CPU milliseconds at this
                        // moment.
                        var snapshot = new List<(int ThreadId, double CpuMs)>();
                        // ProcessThread.Id is the operating-system thread id, not a managed thread
                        // id.
                        foreach (ProcessThread t in process.Threads)
                        {
                            // A thread can exit between enumeration and the read; that thread is
                            // skipped rather than failing the whole snapshot.
                            try { snapshot.Add((t.Id, t.TotalProcessorTime.TotalMilliseconds)); }
                            catch { /* thread exited mid-snapshot */ }
                        }
                        // Sample receives the cumulative totals for each thread. The list it
                        // returns feeds ThreadBreakdown in the log lines below.
                        topThreads = threadCpu.Sample(snapshot);
                    }
                    catch { /* best-effort diagnostic */ }
                }

                // The watchdog gets the raw percentage, the combined active-work flag and the
                // current time. The three cases below are the only decisions acted on; any other
                // value does nothing.
                var action = watchdog.Evaluate(cpuPercent, isActiveWork, now);
                switch (action)
                {
                    // The log line shows the high-CPU duration the watchdog reports so far, or 0
                    // when it reports none, together with the top threads.
                    case CpuWatchdog.Decision.Watching:
                        Serilog.Log.Warning(
                            "High CPU detected: {Cpu:F1}% ({Cores:F1}/{TotalCores} cores) — sustained {Sustained:F0}s while idle (restart at 15 min); threads: {Threads}",
                            cpuPercent, cpuPercent / 100.0, coreCount, watchdog.HighCpuDuration(now)?.TotalSeconds ?? 0, ThreadBreakdown(topThreads));
                        break;
                    // The fatal line is written before RestartApp, so the reason appears in the
                    // log ahead of the exit.
                    case CpuWatchdog.Decision.Restart:
                        Serilog.Log.Fatal(
                            "CPU has been above {Threshold}% while idle for 15 minutes — restarting app. Last sample {Cpu:F1}% ({Cores:F1}/{TotalCores} cores), wakeWordListening={Listening}, threads: {Threads}",
                            100.0, cpuPercent, cpuPercent / 100.0, coreCount, wakeWordListening, ThreadBreakdown(topThreads));
                        // RestartApp never returns, because it ends with Environment.Exit.
                        RestartApp();
                        break;
                    // Active work is logged only while CPU is actually above 100%, so quiet
                    // intervals add nothing to the log.
                    case CpuWatchdog.Decision.ActiveWork:
                        if (cpuPercent > 100.0)
                            Serilog.Log.Information(
                                "High CPU is from active work (recording={Recording}, transcribing={Transcribing}, meeting={Meeting}, mediaBleed={MediaBleed}, wakeWordDecoding={WakeWordDecoding}) — not restarting",
                                pipelineActive, transcribing, meetingActive, mediaBleeding, wakeWordDecoding);
                        break;
                }
            }
            catch
            {
            }
        };

        cpuTimer.Start();
    }

    /// <summary>
    /// Launches a fresh copy of the executable and then exits with code 1. If ProcessPath is null,
    /// the app only exits.
    /// </summary>
    private static void RestartApp()
    {
        // ProcessPath is null when the path of the running executable cannot be determined.
        var exePath = Environment.ProcessPath;
        if (exePath is not null)
            Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
        // Environment.Exit ends the process without raising the desktop Exit event. OnDesktopExit
        // therefore does not run, and its settings save and container disposal are skipped.
        Environment.Exit(1);
    }

    /// <summary>
    /// Relaunches BrasaVik elevated (Windows: UAC "runas"; no-op on macOS/Linux) and exits this
    /// instance once the elevated process has started.
    /// If the user declines UAC or the launch fails, this instance stays at its current level.
    /// </summary>
    public void RelaunchElevated()
    {
        // Only Windows takes the runas path; on other systems the method returns without doing
        // anything.
        if (!OperatingSystem.IsWindows())
            return;

        var exePath = Environment.ProcessPath;
        if (exePath is null)
            return;

        // Release the single-instance mutex so the elevated process can take it over.
        Program.InstanceGuard?.ReleaseMutexForHandoff();

        try
        {
            // The runas verb needs UseShellExecute. The shell then shows the elevation prompt, and
            // Process.Start throws if the user refuses it.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is the code Process.Start reports when the user cancels the
            // elevation prompt.
            Log.Information("Elevation declined (UAC cancelled) — staying at current privilege level");
            // Takes back the mutex released above. == false logs only when reacquiring failed; a
            // null guard logs nothing.
            if (Program.InstanceGuard?.TryReacquireMutex() == false)
                Log.Warning("Single-instance ownership lost during elevated-relaunch handoff — another instance may be running");
            return;
        }
        catch (Exception ex)
        {
            // Any other start failure takes the same recovery path: the mutex is taken back and
            // this instance keeps running.
            Log.Warning(ex, "Failed to relaunch BrasaVik as administrator — staying at current privilege level");
            if (Program.InstanceGuard?.TryReacquireMutex() == false)
                Log.Warning("Single-instance ownership lost during elevated-relaunch handoff — another instance may be running");
            return;
        }

        // Reached only after Process.Start returns without throwing, so this instance exits only
        // once the elevated copy has launched.
        Environment.Exit(0);
    }

    public void RequestApplicationExit()
    {
        // Set before anything else, so the startup sequence stops at its next check even if the
        // rest of this method takes a while.
        _shutdownRequested = true;
        // Closing the permission dialog completes the task the startup sequence is awaiting, so
        // that sequence can reach its shutdown check.
        _permissionDialog?.Close();

        var mainViewModel = _serviceProvider?.GetService<MainViewModel>();
        // The main view model's exit command runs before the lifetime shutdown, which then raises
        // Exit and OnDesktopExit.
        mainViewModel?.ExitApplicationCommand.Execute(null);

        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private static void InitializeLocalization(IServiceProvider sp)
    {
        var localizationService = sp.GetRequiredService<ILocalizationService>();
        var settingsService = sp.GetRequiredService<ISettingsService>();

        // The OS language is detected and saved once; after that the saved value always wins.
        var settings = settingsService.LoadSync();
        // Only null counts as unset; an empty string is kept and passed to SetLanguage as it is.
        if (settings.UiLanguage is null)
        {
            settings.UiLanguage = JsonLocalizationService.DetectOsLanguage();
            // Only the language is reported as the change kind, and the save is synchronous like
            // the rest of this method.
            settingsService.SaveSync(settings, "App", SettingsChangeKind.UiLanguage, "InitializeLocalization");
            Serilog.Log.Information("Auto-detected UI language: {Language}", settings.UiLanguage);
        }

        // The theme is applied from the same settings object right after the language.
        localizationService.SetLanguage(settings.UiLanguage);
        UI.Services.ThemeApplier.Apply(settings.Theme);
    }

    private void SetupTrayIcon(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            // The controller gets callbacks into this class rather than the class itself: show
            // settings, manage voice commands, exit and model warm-up.
            _windowsTrayController = new WindowsTrayController(
                _serviceProvider!,
                ShowSettingsWindow,
                ShowVoiceCommandsManager,
                RequestApplicationExit,
                WarmUpModelsAndAudio);
            _windowsTrayController.Start();

            desktop.ShutdownRequested += (_, _) =>
            {
                // The tray controller is also disposed in OnDesktopExit.
                _windowsTrayController?.Dispose();
            };

            Serilog.Log.Information("Tray icon initialized (Windows custom popup)");
        }
        catch (Exception ex)
        {
            // A failure leaves the app without a tray icon, and the rest of startup continues.
            Serilog.Log.Error(ex, "Failed to set up tray icon");
        }
    }

    public void UpdateTrayIconState(TrayIconState state)
    {
        // Posted, so any thread may ask for an icon change.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _windowsTrayController?.UpdateIconState(state);
        });
    }

    /// <summary>
    /// async void event handler. It does nothing until the settings window exists, because the
    /// dialog needs that window as its owner.
    /// </summary>
    private async void OnAboutMenuItemClick(object? sender, EventArgs e)
    {
        if (_settingsWindow is not null)
        {
            await AboutDialog.ShowAsync(_settingsWindow);
        }
    }

    private void UpdateMacOSAppMenuLanguage(ILocalizationService loc)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        try
        {
            // NSApplication *nsApp = [NSApplication sharedApplication];
            var nsApp = objc_getClass("NSApplication");
            var sharedApplicationSel = sel_registerName("sharedApplication");
            // sharedApplication returns the single NSApplication instance of the process.
            var nsApplication = objc_msgSend(nsApp, sharedApplicationSel);

            // NSMenu *mainMenu = [nsApp mainMenu];
            var mainMenuSel = sel_registerName("mainMenu");
            var mainMenu = objc_msgSend(nsApplication, mainMenuSel);
            // Each step returns early on nil, so a menu that has not been built yet keeps its
            // titles.
            if (mainMenu == nint.Zero) return;

            // NSMenuItem *appMenuItem = [mainMenu itemAtIndex:0];
            var itemAtIndexSel = sel_registerName("itemAtIndex:");
            // Index 0 of the main menu is the application menu.
            var appMenuItem = objc_msgSend_nint(mainMenu, itemAtIndexSel, 0);
            if (appMenuItem == nint.Zero) return;

            // NSMenu *appMenu = [appMenuItem submenu];
            var submenuSel = sel_registerName("submenu");
            var appMenu = objc_msgSend(appMenuItem, submenuSel);
            if (appMenu == nint.Zero) return;

            var numberOfItemsSel = sel_registerName("numberOfItems");
            // numberOfItems is an NSInteger, read through the integer-returning overload.
            var numItems = objc_msgSend_nint_ret(appMenu, numberOfItemsSel);

            // All selectors except those used inside the loop are registered once here.
            // sel_registerName returns the same selector every time for the same name.
            var setTitleSel = sel_registerName("setTitle:");
            var keyEquivSel = sel_registerName("keyEquivalent");
            var modifierMaskSel = sel_registerName("keyEquivalentModifierMask");
            var utf8Sel = sel_registerName("UTF8String");
            var lengthSel = sel_registerName("length");

            // Counts only non-separator items, so the first plain item without a key equivalent is
            // treated as the About item.
            var itemIndex = 0;
            // Walks the current items by index; only titles are changed, so the item count stays
            // the same during the loop.
            for (nint i = 0; i < numItems; i++)
            {
                var item = objc_msgSend_nint(appMenu, itemAtIndexSel, i);
                if (item == nint.Zero) continue;

                var isSeparatorSel = sel_registerName("isSeparatorItem");
                // isSeparatorItem returns a BOOL. Any nonzero value marks a separator, which is
                // skipped without advancing itemIndex.
                var isSep = objc_msgSend_nint_ret(item, isSeparatorSel);
                if (isSep != 0) continue;

                string? newTitle = null;

                var menuSel = sel_registerName("submenu");
                var submenu = objc_msgSend(item, menuSel);

                // The only item in the app menu with a submenu is taken to be Services.
                if (submenu != nint.Zero)
                {
                    // The localized title is set on the submenu itself here and also on its parent
                    // item below, because newTitle stays set.
                    newTitle = loc.GetString("macMenu.services");
                    var submenuTitlePtr = CreateNSString(newTitle);
                    objc_msgSend(submenu, setTitleSel, submenuTitlePtr);
                }
                else
                {
                    var keyEquiv = objc_msgSend(item, keyEquivSel);
                    // A nil key equivalent counts as length 0.
                    var keyLen = keyEquiv == nint.Zero ? 0 : objc_msgSend_nint_ret(keyEquiv, lengthSel);

                    if (keyLen > 0)
                    {
                        var rawUtf8 = objc_msgSend(keyEquiv, utf8Sel);
                        // UTF8String returns a C string owned by the NSString, so it is copied
                        // into a managed string at once. A null pointer becomes an empty string.
                        var ch = Marshal.PtrToStringUTF8(rawUtf8) ?? "";

                        var mask = objc_msgSend_nint_ret(item, modifierMaskSel);
                        // Bits 20 and 19 of the modifier mask are the Command and Option flags, as
                        // named here.
                        var cmdMask = (nint)(1 << 20);
                        var optMask = (nint)(1 << 19);

                        // Option+H is tested before plain Command+H, because the hide-others item
                        // also carries the Command bit and would otherwise get the Hide title.
                        if (ch == "q" && (mask & cmdMask) != 0)
                            newTitle = loc.GetString("macMenu.quit");
                        else if (ch == "h" && (mask & optMask) != 0)
                            newTitle = loc.GetString("macMenu.hideOthers");
                        else if (ch == "h" && (mask & cmdMask) != 0)
                            newTitle = loc.GetString("macMenu.hide");
                    }
                    else if (itemIndex == 0)
                    {
                        // For example, in a menu whose first non-separator item has no key
                        // equivalent and no submenu, that item gets the About title.
                        newTitle = loc.GetString("macMenu.about");
                    }
                    else
                    {
                        // Every later item without a key equivalent and without a submenu gets the
                        // Show All title.
                        newTitle = loc.GetString("macMenu.showAll");
                    }
                }

                // Items whose key equivalent is not Command-Q, Option-H or Command-H keep their
                // current title.
                if (newTitle is not null)
                {
                    var newTitlePtr = CreateNSString(newTitle);
                    objc_msgSend(item, setTitleSel, newTitlePtr);
                }

                // Advances for every non-separator item, including those whose title was not
                // changed.
                itemIndex++;
            }

            Serilog.Log.Debug("macOS app menu language updated to {Language}", loc.CurrentLanguage);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to update macOS app menu language (non-critical)");
        }
    }

    private void SetMacOSDockIcon()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        try
        {
            // Load icon via AssetLoader (avares:// is resolved from the Avalonia asset bundle)
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://BrasaVik/Resources/Icons/app-icon.png"));
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();

            // NSData *imageData = [NSData dataWithBytes:bytes length:length];
            var nsDataClass = objc_getClass("NSData");
            var dataSel = sel_registerName("dataWithBytes:length:");
            // dataWithBytes:length: copies the bytes, so the managed array does not need to stay
            // pinned afterwards.
            var imageData = objc_msgSend_bytes(nsDataClass, dataSel, bytes, bytes.Length);

            // NSImage *image = [[NSImage alloc] initWithData:imageData];
            var nsImageClass = objc_getClass("NSImage");
            var allocSel = sel_registerName("alloc");
            var initSel = sel_registerName("initWithData:");
            // alloc followed by initWithData: is the two-step Objective-C construction, written
            // here as nested sends.
            var image = objc_msgSend(objc_msgSend(nsImageClass, allocSel), initSel, imageData);

            // [[NSApplication sharedApplication] setApplicationIconImage:image];
            var nsAppClass = objc_getClass("NSApplication");
            var sharedSel = sel_registerName("sharedApplication");
            var setIconSel = sel_registerName("setApplicationIconImage:");
            // setApplicationIconImage: changes the dock icon of the running process only.
            objc_msgSend(objc_msgSend(nsAppClass, sharedSel), setIconSel, image);

            Serilog.Log.Information("macOS dock icon set from app-icon.png ({Bytes} bytes)", bytes.Length);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to set macOS dock icon (non-critical)");
        }
    }

    private void SetMacOSDockVisibility(bool visible)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        try
        {
            // [[NSApplication sharedApplication] setActivationPolicy:policy];
            var nsAppClass = objc_getClass("NSApplication");
            var sharedSel = sel_registerName("sharedApplication");
            var setPolicySel = sel_registerName("setActivationPolicy:");
            var sharedApp = objc_msgSend(nsAppClass, sharedSel);
            // The Accessory policy removes the dock icon and the app menu bar while the window is
            // hidden.
            nint policy = visible ? 0 : 1; // 0 = NSApplicationActivationPolicyRegular, 1 = Accessory
            // The chosen policy goes to setActivationPolicy: as its integer argument.
            objc_msgSend_nint(sharedApp, setPolicySel, policy);
            Serilog.Log.Information("macOS dock visibility set to {Visible}", visible);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to set macOS dock visibility (non-critical)");
        }
    }

    private static nint CreateNSString(string value)
    {
        var nsStringClass = objc_getClass("NSString");
        // stringWithUTF8String: copies the UTF-8 bytes, so the marshalled buffer can be freed once
        // the call returns.
        var stringWithUTF8Sel = sel_registerName("stringWithUTF8String:");
        // The returned NSString is autoreleased; it is handed straight to setTitle:, which keeps
        // its own reference.
        return objc_msgSend_utf8(nsStringClass, stringWithUTF8Sel, value);
    }

    /// <summary>
    /// Replaces the named method implementations on the AvnView and AvnWindow classes for every
    /// instance in the process, so that those accessibility queries return nil or YES. It runs
    /// before any window is created, and a class that is not found is skipped.
    /// </summary>
    private static void PatchAvnViewAccessibility()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        try
        {
            // objc_getClass returns zero when the class is not loaded, and then that class's
            // methods are left alone.
            var avnViewClass = objc_getClass("AvnView");
            if (avnViewClass != nint.Zero)
            {
                // The selector name is spelled exactly as registered on the class; a different
                // spelling finds no method, and SwizzleToNil then silently does nothing.
                SwizzleToNil(avnViewClass, "recalculateAccessibiltyChildren");
                SwizzleToNil(avnViewClass, "accessibilityChildren");
            }
            var avnWindowClass = objc_getClass("AvnWindow");
            if (avnWindowClass != nint.Zero)
            {
                SwizzleToNil(avnWindowClass, "automationPeer");
                SwizzleToNil(avnWindowClass, "accessibilityFocusedUIElement");
                SwizzleToYes(avnWindowClass, "accessibilityIsIgnored");
            }
            // Written whenever no exception occurred, whether or not either class was found.
            Serilog.Log.Information("Patched AvnView + AvnWindow accessibility methods to prevent SIGSEGV");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to patch Avalonia accessibility (non-fatal)");
        }
    }

    /// <summary>
    /// Swaps the implementation of an existing instance method for one that always returns nil. If
    /// the class has no such method, nothing changes.
    /// </summary>
    private static void SwizzleToNil(nint cls, string selName)
    {
        // sel_registerName returns the existing selector when the name is already registered.
        var sel = sel_registerName(selName);
        var method = class_getInstanceMethod(cls, sel);
        if (method != nint.Zero)
            method_setImplementation(method, ReturnNilImp);
    }

    /// <summary>
    /// Same as SwizzleToNil, but the new implementation always returns 1 (YES) for a BOOL-returning
    /// selector.
    /// </summary>
    private static void SwizzleToYes(nint cls, string selName)
    {
        var sel = sel_registerName(selName);
        var method = class_getInstanceMethod(cls, sel);
        if (method != nint.Zero)
            method_setImplementation(method, ReturnYesImp);
    }

    private async Task CheckRequiredPermissionsAsync()
    {
        // Platforms without a permission service skip the check entirely.
        var permService = _serviceProvider?.GetService<IPermissionCheckService>();
        if (permService is null) return;

        try
        {
            // Both permissions are read once, and the dialog starts from these values.
            var hasAccessibility = await permService.HasAccessibilityPermissionAsync();
            var hasMicrophone = await permService.HasMicrophonePermissionAsync();

            if (hasAccessibility && hasMicrophone)
            {
                Serilog.Log.Information("All required permissions already granted");
                return;
            }

            Serilog.Log.Information(
                "Missing permissions — Accessibility={Acc}, Microphone={Mic}",
                hasAccessibility, hasMicrophone);

            // Startup waits until the permission dialog closes, because the dialog's task
            // completes only from Closing.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                async () => await ShowPermissionSetupDialog(permService, hasAccessibility, hasMicrophone));
        }
        catch (Exception ex)
        {
            // A failure while checking or while showing the dialog lets startup go on to
            // background services.
            Serilog.Log.Warning(ex, "Permission pre-check failed; continuing anyway");
        }
    }

    /// <summary>
    /// Builds the dialog in code and returns a task that completes when it closes. The startup
    /// sequence awaits that task.
    /// </summary>
    private Task ShowPermissionSetupDialog(
        IPermissionCheckService permService, bool hasAccessibility, bool hasMicrophone)
    {
        // Completes when the window closes by any route: Continue, the close button, or
        // RequestApplicationExit.
        var tcs = new TaskCompletionSource();
        var cts = new CancellationTokenSource();
        // The initial check sets the status to a green Granted or an orange Required. The Continue
        // handler only ever moves a status to Granted.
        var accStatus = new TextBlock
        {
            Text = hasAccessibility ? "Granted" : "Required",
            Foreground = hasAccessibility
                ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#4CAF50"))
                : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF9800")),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        var micStatus = new TextBlock
        {
            Text = hasMicrophone ? "Granted" : "Required",
            Foreground = hasMicrophone
                ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#4CAF50"))
                : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF9800")),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        // Each Open Settings button is hidden when its permission was already granted when the
        // dialog opened.
        var openAccBtn = new Button
        {
            Content = "Open Settings",
            MinWidth = 110,
            IsVisible = !hasAccessibility,
        };
        // Each click sends a new permission request. The status is not read again until Continue
        // is clicked.
        openAccBtn.Click += async (_, _) =>
            await permService.RequestAccessibilityPermissionAsync();

        var openMicBtn = new Button
        {
            Content = "Open Settings",
            MinWidth = 110,
            IsVisible = !hasMicrophone,
        };
        openMicBtn.Click += async (_, _) =>
            await permService.RequestMicrophonePermissionAsync();

        // Three columns: the description stretches, while the status and the button take only
        // their natural width.
        var accGrid = new Grid
        {
            ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("*,Auto,Auto"),
            Margin = new Avalonia.Thickness(0, 4),
        };
        accGrid.Children.Add(new StackPanel
        {
            Children = {
                new TextBlock { Text = "Accessibility", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text = "Needed for text injection (paste into apps)", Opacity = 0.6, FontSize = 12 },
            },
        });
        Grid.SetColumn(accStatus, 1);
        accStatus.Margin = new Avalonia.Thickness(12, 0);
        accGrid.Children.Add(accStatus);
        Grid.SetColumn(openAccBtn, 2);
        accGrid.Children.Add(openAccBtn);

        var micGrid = new Grid
        {
            ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("*,Auto,Auto"),
            Margin = new Avalonia.Thickness(0, 4),
        };
        micGrid.Children.Add(new StackPanel
        {
            Children = {
                new TextBlock { Text = "Microphone", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text = "Needed for voice capture and transcription", Opacity = 0.6, FontSize = 12 },
            },
        });
        Grid.SetColumn(micStatus, 1);
        micStatus.Margin = new Avalonia.Thickness(12, 0);
        micGrid.Children.Add(micStatus);
        Grid.SetColumn(openMicBtn, 2);
        micGrid.Children.Add(openMicBtn);

        var continueBtn = new Button
        {
            Content = "Continue",
            MinWidth = 100,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        var hintText = new TextBlock
        {
            Text = "Grant the permissions above, then click Continue.",
            Opacity = 0.5,
            FontSize = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 12, 0),
        };

        var actionPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Children = { hintText, continueBtn },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };

        // CenterOwner is chosen only when a settings window exists, matching the owner passed to
        // Show below.
        var dialogWindow = new Window
        {
            Title = "BrasaVik — Permissions Setup",
            Width = 520,
            Height = 340,
            CanResize = false,
            WindowStartupLocation = _settingsWindow is not null
                ? Avalonia.Controls.WindowStartupLocation.CenterOwner
                : Avalonia.Controls.WindowStartupLocation.CenterScreen,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1E1E2E")),
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Permissions Required",
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        FontSize = 18,
                    },
                    new TextBlock
                    {
                        Text = "BrasaVik needs the following permissions to work correctly. Click \"Open Settings\" to grant each one.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Opacity = 0.8,
                    },
                    new Separator { Opacity = 0.15 },
                    accGrid,
                    micGrid,
                    new Separator { Opacity = 0.15 },
                    actionPanel,
                },
            },
        };

        // Each click checks both permissions again. A granted row turns green and loses its
        // button, and the dialog closes only when both are granted.
        continueBtn.Click += async (_, _) =>
        {
            var accOk = await permService.HasAccessibilityPermissionAsync();
            var micOk = await permService.HasMicrophonePermissionAsync();
            if (accOk)
            {
                accStatus.Text = "Granted";
                accStatus.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#4CAF50"));
                openAccBtn.IsVisible = false;
            }
            if (micOk)
            {
                micStatus.Text = "Granted";
                micStatus.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#4CAF50"));
                openMicBtn.IsVisible = false;
            }

            if (accOk && micOk)
            {
                hintText.Text = "All permissions granted!";
                hintText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#4CAF50"));
                // Gives the user a brief moment to see the success message before the dialog
                // closes.
                await Task.Delay(600);
                // Closing raises the Closing handlers below, which complete the task the startup
                // sequence is waiting on.
                dialogWindow.Close();
            }
            else
            {
                hintText.Text = "Some permissions are still missing.";
                hintText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF9800"));
            }
        };

        // TrySetResult tolerates Closing firing more than once.
        dialogWindow.Closing += (_, _) => { cts.Cancel(); tcs.TrySetResult(); };
        // Stored so that RequestApplicationExit and OnDesktopExit can close the dialog.
        _permissionDialog = dialogWindow;

        // Handlers run in the order they were added, so the task is completed before the field is
        // cleared.
        dialogWindow.Closing += (_, _) => _permissionDialog = null;

        // With a settings window the dialog is shown as an owned window, not a modal one, so the
        // settings window stays usable.
        if (_settingsWindow is not null)
            dialogWindow.Show(_settingsWindow);
        else
            dialogWindow.Show();
        dialogWindow.Activate();

        return tcs.Task;
    }

    private async Task PersistDefaultAudioDeviceIfMissingAsync()
    {
        try
        {
            var settingsService = _serviceProvider!.GetRequiredService<ISettingsService>();
            var settings = await settingsService.LoadAsync();
            // Any stored device id, even one that no longer appears in the device list, is kept
            // unchanged.
            if (!string.IsNullOrEmpty(settings.SelectedAudioDeviceId))
                return;

            var audioCapture = _serviceProvider!.GetService<IAudioCaptureService>();
            if (audioCapture is null)
                return;

            // Devices are listed only when no id is stored, so this enumeration runs at most once
            // per setting.
            var devices = await audioCapture.GetAvailableDevicesAsync();
            // Falls back to the first listed device when none is marked as the default; an empty
            // list leaves the setting unset.
            var defaultDevice = devices.FirstOrDefault(d => d.IsDefault) ?? devices.FirstOrDefault();
            if (defaultDevice is null)
                return;

            // Only the id is stored; the name appears only in the log line.
            settings.SelectedAudioDeviceId = defaultDevice.Id;
            await settingsService.SaveAsync(
                settings,
                savedBy: "System",
                changeKind: SettingsChangeKind.AudioDevice,
                caller: "PersistDefaultAudioDeviceIfMissingAsync");
            Serilog.Log.Information(
                "First-launch: stored default audio device '{Name}' (id={Id})",
                defaultDevice.Name, defaultDevice.Id);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to persist default audio device on first launch");
        }
    }

    private async Task PruneStaleOnDeviceModelIdsAsync()
    {
        try
        {
            var settingsService = _serviceProvider!.GetRequiredService<ISettingsService>();
            var settings = await settingsService.LoadAsync();
            var changed = false;

            if (!string.IsNullOrEmpty(settings.SelectedAsrModelId))
            {
                var asrManager = _serviceProvider!.GetService<IAsrModelManager>();
                if (asrManager is not null)
                {
                    // The stored ASR id is looked up through the ASR model manager; a missing
                    // manager leaves the id alone.
                    var info = await asrManager.GetModelAsync(settings.SelectedAsrModelId);
                    // A model that is unknown or not downloaded is cleared, so a later load does
                    // not target a missing file.
                    if (info is null || !info.IsDownloaded)
                    {
                        Serilog.Log.Information(
                            "Clearing stale SelectedAsrModelId '{ModelId}' — not downloaded",
                            settings.SelectedAsrModelId);
                        settings.SelectedAsrModelId = null;
                        changed = true;
                    }
                }
            }

            if (!string.IsNullOrEmpty(settings.LlmProvider.ActiveLocalModelId))
            {
                var llmManager = _serviceProvider!.GetService<ILocalModelManager>();
                if (llmManager is not null)
                {
                    // The recommended list comes from the local model manager; a missing manager
                    // leaves the id alone.
                    var recommended = await llmManager.GetRecommendedModelsAsync();
                    // Matched only against the recommended list, so an active local model that is
                    // not on that list is also cleared.
                    var match = recommended.FirstOrDefault(m => m.Id == settings.LlmProvider.ActiveLocalModelId);
                    if (match is null || !match.IsDownloaded)
                    {
                        Serilog.Log.Information(
                            "Clearing stale LlmProvider.ActiveLocalModelId '{ModelId}' — not downloaded",
                            settings.LlmProvider.ActiveLocalModelId);
                        // The ASR id is cleared to null, while this one is cleared to an empty
                        // string.
                        settings.LlmProvider.ActiveLocalModelId = string.Empty;
                        changed = true;
                    }
                }
            }

            // Settings are saved only when at least one id was cleared, so a run that changes
            // nothing writes nothing.
            if (changed)
                await settingsService.SaveAsync(
                    settings,
                    savedBy: "System",
                    changeKind: SettingsChangeKind.ModelId,
                    caller: "PruneStaleOnDeviceModelIdsAsync");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to prune stale on-device model IDs");
        }
    }

    private async Task InitializeBackgroundServicesAsync()
    {
        try
        {
            // Wiring needs the concrete TransactionHistoryService; any other implementation skips
            // history and usage statistics.
            if (_serviceProvider!.GetService<ITransactionHistoryService>() is TransactionHistoryService historyService
                && _serviceProvider!.GetService<IPipelineOrchestrator>() is { } orchestrator)
            {
                // SubscribeTo attaches the history service to the orchestrator's events.
                historyService.SubscribeTo(orchestrator);
                Serilog.Log.Information("Transaction history wired to pipeline events");

                // Usage statistics are wired only inside this branch, so they also need the
                // concrete history service and an orchestrator.
                var usageStats = _serviceProvider!.GetService<BrasaVik.Abstractions.Statistics.IUsageStatisticsService>();
                if (usageStats is not null)
                {
                    usageStats.SubscribeTo(orchestrator);
                    // The backfill runs without being awaited.
                    usageStats.BackfillAsync();
                    Serilog.Log.Information("Usage statistics wired to pipeline events");
                }
            }
            else
            {
                Serilog.Log.Warning("Transaction history wiring skipped: service or pipeline not available");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to wire transaction history — transactions will not be recorded");
        }

        try
        {
            // Seeding has its own inner try, so a seeding error is logged and the rest of this
            // block still runs.
            var seeder = _serviceProvider!.GetRequiredService<DefaultWorkspaceSeeder>();
            try
            {
                await seeder.SeedIfNeededAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Default workspace seeding failed; user will start with no workspaces.");
            }

            // The prune and the default-device save come before the model download, so the
            // download sees the corrected selections.
            await PruneStaleOnDeviceModelIdsAsync();
            await PersistDefaultAudioDeviceIfMissingAsync();
            // The download orchestrator is created directly with the provider, not resolved from
            // the container.
            var orchestrator = new ModelDownloadOrchestrator(_serviceProvider!);
            // Awaited before MainViewModel initializes, so required models are handled first.
            await orchestrator.EnsureRequiredModelsAsync();

            var mainViewModel = _serviceProvider!.GetRequiredService<MainViewModel>();

            // Subscribed before InitializeAsync, so a conflict found during initialization still
            // raises the alert.
            mainViewModel.HotkeyConflictDetected += (message) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    ShowHotkeyConflictAlert(message);
                });
            };

            await mainViewModel.InitializeAsync();
            Serilog.Log.Information("Background services initialized");

            var pipeline = _serviceProvider?.GetService<IPipelineOrchestrator>();
            if (pipeline is not null)
            {
                // The tier dialog is posted to the UI thread. The quota balloon below is shown
                // directly through the notification service.
                pipeline.TierGateBlocked += (_, reason) =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowTierGateDialog(reason));
                };

                pipeline.LlmQuotaFirstExceeded += (_, resetsIn) =>
                {
                    var balloon = _serviceProvider?.GetService<IBalloonNotificationService>();
                    // The quota balloon dismisses itself after 8 seconds; resetsIn is inserted in
                    // its default string form.
                    balloon?.Show(new BalloonNotification(
                        "AI refinement paused",
                        $"Daily limit reached — resets in {resetsIn}.",
                        null,
                        Severity: BalloonSeverity.Warning,
                        AutoDismissAfter: TimeSpan.FromSeconds(8)));
                };
            }

            // Each of these runs unawaited and catches its own exceptions.
            _ = EnsureDeviceRegisteredAsync();
            _ = AutoStartIntranetSyncAsync();
            _ = StartCloudSyncControllerAsync();
            _ = StartAccountSyncTimerAsync();
            // Started last, but runs at the same time as the other four tasks.
            _ = CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to initialize background services");
        }
    }

    private async Task EnsureDeviceRegisteredAsync()
    {
        try
        {
            // Services is the same provider as _serviceProvider.
            var authService = Services!.GetRequiredService<IPlatformAuthService>();
            var settingsService = Services!.GetRequiredService<ISettingsService>();
            // One 10-second budget covers registration, linking, account sync and the trial
            // checks; running out lands in the OperationCanceledException branch.
            using var startupCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            var registration = await authService.EnsureDeviceRegisteredAsync(startupCts.Token);
            // The outcome decides only the log and the notice; linking and account sync below run
            // for every outcome.
            switch (registration.Outcome)
            {
                case DeviceRegistrationOutcome.Succeeded:
                    Serilog.Log.Information("Device registration verified");
                    break;
                case DeviceRegistrationOutcome.Rejected:
                    Serilog.Log.Warning("Device registration was rejected by the server — platform features unavailable");
                    ShowDeviceRegistrationRejectedBalloon();
                    break;
                case DeviceRegistrationOutcome.RecoveryRequired:
                    Log.Warning("Device registration needs recovery — signing in reclaims this device");
                    var recSettings = await settingsService.LoadAsync();
                    var recAccount = recSettings.PlatformAccount;
                    // ShowOnceAsync receives the pending device id, the recorded id and the
                    // balloon callback, and its result becomes the new recorded id.
                    var recordedRec = recAccount.RecoveryNoticeShownForDeviceId;
                    recAccount.RecoveryNoticeShownForDeviceId =
                        await RecoveryNoticePolicy.ShowOnceAsync(
                            registration.PendingRecoveryDeviceId, recordedRec,
                            ShowDeviceRecoveryRequiredBalloon);
                    // Settings are saved only when the recorded notice id changed, which happens
                    // at most once per device id.
                    if (!string.Equals(recAccount.RecoveryNoticeShownForDeviceId, recordedRec, StringComparison.Ordinal))
                    {
                        await settingsService.SaveAsync(
                            recSettings,
                            savedBy: "System",
                            changeKind: SettingsChangeKind.AccountInfo,
                            caller: "EnsureDeviceRegisteredAsync");
                    }
                    break;
                default:
                    Serilog.Log.Warning("Device registration could not reach the server — will retry on next launch");
                    break;
            }

            // Every call here shares one token, so a slow registration leaves less time for
            // linking, sync and the trial check.
            await authService.TryLinkDeviceToAccountAsync(startupCts.Token);

            // SyncAccountAsync returns the tier string that both checks below use.
            var tier = await authService.SyncAccountAsync(startupCts.Token);

            // The downgrade prompt is offered only when the trial has ended with a reason.
            if (tier is "free" or "expired")
            {
                // The trial status is fetched only for the free and expired tiers.
                var trialResult = await authService.GetTrialStatusAsync(startupCts.Token);
                if (trialResult is not null && !trialResult.IsActive && trialResult.TrialEndReason is not null)
                {
                    // CheckAndPromptModelDowngrade shows a dialog only if a saved model id belongs
                    // to a non-free tier.
                    await CheckAndPromptModelDowngrade();
                }
            }

            var trialUsageService = _serviceProvider?.GetService<ITrialUsageService>();
            // Reads as tier is ("pro" or "perpetual"): the service must exist and the tier must be
            // one of the two.
            if (trialUsageService is not null && tier is "pro" or "perpetual")
            {
                try
                {
                    // Pending usage is flushed before reconciling, so local counts reach the
                    // server first.
                    await trialUsageService.FlushPendingAsync();
                    await trialUsageService.ReconcileFromServerAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to sync trial usage on startup");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the shared 10-second token expires during registration, linking,
            // account sync or the trial status check.
            Log.Warning("Startup sync timed out");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Device registration error");
        }
    }

    private void ShowDeviceRegistrationRejectedBalloon()
    {
        try
        {
            var notificationService = _serviceProvider?.GetService<IBalloonNotificationService>();
            if (notificationService is null)
            {
                return;
            }
            var loc = _serviceProvider?.GetService<ILocalizationService>();
            // Show returns without waiting for the user; the balloon dismisses itself after 15
            // seconds.
            notificationService.Show(new BalloonNotification(
                loc?.GetString("notifications.deviceRegistrationRejected.title") ?? "Couldn't connect this device",
                loc?.GetString("notifications.deviceRegistrationRejected.subtitle") ?? "The BrasaVik service refused this device. Cloud models and sync are unavailable — please contact support.",
                null,
                BalloonSeverity.Warning,
                TimeSpan.FromSeconds(15)));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to show the device registration rejection notification");
        }
    }

    /// <summary>
    /// Returns the result of ShowAsync, or false when no notification service exists or showing
    /// throws. ShowOnceAsync uses this result.
    /// </summary>
    private async Task<bool> ShowDeviceRecoveryRequiredBalloon()
    {
        try
        {
            var notificationService = _serviceProvider?.GetService<IBalloonNotificationService>();
            if (notificationService is null)
            {
                return false;
            }

            var loc = _serviceProvider?.GetService<ILocalizationService>();
            return await notificationService.ShowAsync(new BalloonNotification(
                loc?.GetString("notifications.deviceRecoveryRequired.title") ?? "Previous device registration needs attention",
                loc?.GetString("notifications.deviceRecoveryRequired.subtitle") ?? "This installation no longer has access to a previously registered device. Signing in can restore it only if it was already linked to that account. You can also restore it with the license key active on that device. A subscription alone does not restore an unlinked device.",
                null,
                BalloonSeverity.Warning,
                TimeSpan.FromSeconds(15)));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to show the device recovery notification");
            return false;
        }
    }

    private async Task AutoStartIntranetSyncAsync()
    {
        try
        {
            var settingsService = _serviceProvider!.GetRequiredService<ISettingsService>();
            // The server starts only when the auto-start option is on; otherwise this method does
            // nothing.
            var settings = settingsService.LoadSync();
            if (settings.IntranetSyncAutoStart)
            {
                var syncServer = _serviceProvider!.GetRequiredService<IIntranetSyncServer>();
                await syncServer.StartAsync();
                Serilog.Log.Information("Intranet sync server auto-started on port {Port}", syncServer.Port);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to auto-start intranet sync server");
        }
    }

    private async Task StartCloudSyncControllerAsync()
    {
        try
        {
            var cloudSync = _serviceProvider!.GetRequiredService<ICloudSyncController>();
            // Cloud sync waits 10 seconds after startup, and pending private-sync work is resumed
            // before it starts.
            await Task.Delay(TimeSpan.FromSeconds(10));
            var privateSyncCoordinator = _serviceProvider!.GetRequiredService<IPrivateSyncCoordinator>();
            // Pending private-sync work is resumed and awaited before cloud sync starts, so a
            // failure here prevents cloud sync from starting.
            await privateSyncCoordinator.ResumePendingAsync();
            await cloudSync.StartAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Cloud sync controller failed to start");
        }
    }

    private async Task StartAccountSyncTimerAsync()
    {
        try
        {
            // The first account sync is 30 seconds after startup, then every 5 minutes. One failed
            // sync does not stop the loop.
            await Task.Delay(TimeSpan.FromSeconds(30));

            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            // The first tick comes five minutes after the timer is created, so the first periodic
            // sync runs about five and a half minutes after startup. Nothing disposes the timer,
            // so the loop lasts as long as the process.
            while (await timer.WaitForNextTickAsync())
            {
                try
                {
                    var authService = _serviceProvider?.GetService<IPlatformAuthService>();
                    // A missing auth service skips that tick only.
                    if (authService != null)
                    {
                        await authService.SyncAccountAsync();
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Periodic account sync failed");
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Account sync timer failed to start");
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var updateService = _serviceProvider!.GetRequiredService<UI.Services.UpdateService>();
            // true means an update was downloaded; nothing is applied in this process.
            var updated = await updateService.CheckForUpdatesAsync();
            if (updated)
            {
                Serilog.Log.Information("Update downloaded — will apply on next restart");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Update check failed (non-critical)");
        }
    }

    private void ShowHotkeyConflictAlert(string conflictMessage)
    {
        // A non-modal window with no owner, centred on the screen. Each detected conflict opens a
        // new window.
        var alertWindow = new Avalonia.Controls.Window
        {
            Title = "Hotkey Conflict Detected",
            Width = 450,
            Height = 200,
            MinWidth = 400,
            MinHeight = 150,
            CanResize = false,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen
        };

        var panel = new Avalonia.Controls.StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16
        };

        panel.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = "The following hotkey conflicts were detected:",
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        });
        panel.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = conflictMessage,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Opacity = 0.85
        });
        panel.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = "You can change the hotkey in Settings > Hotkey tab.",
            Opacity = 0.6,
            FontSize = 12
        });

        var okButton = new Avalonia.Controls.Button { Content = "OK", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, MinWidth = 80 };
        // OK only closes the alert; nothing else changes.
        okButton.Click += (_, _) => alertWindow.Close();

        panel.Children.Add(okButton);
        alertWindow.Content = panel;
        alertWindow.Show();
    }

    private async Task CheckAndPromptModelDowngrade()
    {
        try
        {
            // Without the provider service no tier can be checked, and the method returns quietly.
            var aiProviderService = _serviceProvider?.GetService<IAiProviderService>();
            if (aiProviderService is null) return;

            var settingsService = _serviceProvider!.GetRequiredService<ISettingsService>();
            var settings = settingsService.LoadSync();

            var hasProModel = false;
            var proModelNames = new List<string>();

            // A model counts as paid when its Tier is set and is not exactly "free"; a null tier
            // counts as free.
            if (settings.ActiveSpeechRecognitionModelId is { } speechModelId)
            {
                var speechModel = await aiProviderService.GetModelAsync(speechModelId);
                if (speechModel is not null && speechModel.Tier is not null && speechModel.Tier != "free")
                {
                    hasProModel = true;
                    // Names carry a "Speech:" or "LLM:" prefix and appear in the dialog as bullet
                    // lines.
                    proModelNames.Add($"Speech: {speechModel.DisplayName}");
                }
            }

            if (settings.ActiveTextProcessingModelId is { } textModelId)
            {
                var textModel = await aiProviderService.GetModelAsync(textModelId);
                if (textModel is not null && textModel.Tier is not null && textModel.Tier != "free")
                {
                    hasProModel = true;
                    proModelNames.Add($"LLM: {textModel.DisplayName}");
                }
            }

            if (!hasProModel) return;

            Serilog.Log.Information("Trial expired but user has pro models selected: {Models}",
                string.Join(", ", proModelNames));

            // The dialog method is async void, so InvokeAsync returns once that method reaches its
            // first await, not when the dialog closes.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ShowTrialExpiredModelDialog(proModelNames);
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Error checking model tier after trial expiry");
        }
    }

    /// <summary>
    /// Being async void, any exception not caught inside would go to the dispatcher's handler; the
    /// try/catch logs them here instead.
    /// </summary>
    private async void ShowTierGateDialog(string reason)
    {
        // Guards against stacking duplicate dialogs. All callers post to the UI thread, so a plain
        // bool is enough here.
        if (_tierGateDialogOpen)
            return;

        _tierGateDialogOpen = true;
        try
        {
            // Covers both a missing window and a hidden one.
            if (_settingsWindow is not { IsVisible: true })
            {
                ShowSettingsWindow();
                // ShowSettingsWindow posts its work to the dispatcher, so the delay gives the
                // window time to appear before it is used.
                await Task.Delay(300);
            }

            // The window can still be null if creation had not finished within the delay; then no
            // dialog is shown.
            if (_settingsWindow is null)
                return;

            _settingsWindow.ShowAndActivate();

            var result = await TierGateDialog.ShowAsync(_settingsWindow, reason);
            // Index 2 is the same tab that the Go to AI Models and Switch to Free Models buttons
            // select.
            if (result == TierGateResult.SwitchModel)
            {
                if (_settingsWindow.DataContext is SettingsViewModel vm)
                    vm.SelectedTabIndex = 2;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Error showing tier gate dialog");
        }
        finally
        {
            _tierGateDialogOpen = false;
        }
    }

    /// <summary>
    /// A public navigation helper that uses the same show, wait 300 ms, then select pattern as the
    /// dialogs.
    /// </summary>
    public async void NavigateToHandsFreeSettings()
    {
        try
        {
            if (_settingsWindow is not { IsVisible: true })
            {
                ShowSettingsWindow();
                await Task.Delay(300);
            }

            // A window still missing after the wait ends the call without changing tabs.
            if (_settingsWindow?.DataContext is not SettingsViewModel vm)
                return;

            // Index 4 is the tab ShowSettingsOnVoiceCommandsTabAsync marks as Hands-Free.
            vm.SelectedTabIndex = 4;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Error navigating to Hands-Free settings");
        }
    }

    public async void NavigateToModelSettings(bool isWorkspaceOverride, Guid? workspaceId)
    {
        try
        {
            if (_settingsWindow is not { IsVisible: true })
            {
                ShowSettingsWindow();
                await Task.Delay(300);
            }

            if (_settingsWindow?.DataContext is not SettingsViewModel vm)
                return;

            // A workspace override with an id opens tab 1 and selects that workspace. Without an
            // id, the override flag falls back to tab 2.
            if (isWorkspaceOverride && workspaceId.HasValue)
            {
                vm.SelectedTabIndex = 1;
                vm.Workspaces.SelectWorkspaceById(workspaceId.Value);
            }
            else
            {
                vm.SelectedTabIndex = 2;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Error navigating to model settings");
        }
    }

    private async void ShowTrialExpiredModelDialog(List<string> proModelNames)
    {
        if (_trialExpiredDialogOpen)
            return;

        _trialExpiredDialogOpen = true;

        try
        {
            if (_settingsWindow is not { IsVisible: true })
            {
                ShowSettingsWindow();
                await Task.Delay(300);
            }

            if (_settingsWindow is null)
                return;

            // Equal minimum and maximum widths fix the width at 460, and the height follows the
            // content.
            var dialogWindow = new Window
            {
                Title = "Pro Trial Ended",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                MinWidth = 460,
                MaxWidth = 460,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowDecorations = WindowDecorations.BorderOnly,
                Topmost = true,
            };

            // The brush is looked up for the current theme variant; when it is missing, the window
            // keeps its default background.
            if (Application.Current?.TryFindResource("ContentBackgroundBrush", ActualThemeVariant, out var bgBrush) == true
                && bgBrush is Avalonia.Media.IBrush brush)
            {
                dialogWindow.Background = brush;
            }

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(24, 20),
                Spacing = 14
            };

            var headerPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10
            };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "⏰",
                FontSize = 28,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = "Your Pro Trial Has Ended",
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            panel.Children.Add(headerPanel);

            panel.Children.Add(new TextBlock
            {
                Text = "You're currently using models that require a Pro subscription:",
                FontSize = 13,
                Opacity = 0.8,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });

            // One bold bullet line for each paid model found.
            foreach (var name in proModelNames)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = $"  • {name}",
                    FontSize = 13,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Margin = new Avalonia.Thickness(8, 2, 0, 0)
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = "You can switch to free models to continue transcribing, or subscribe to keep using Pro models.",
                FontSize = 12,
                Opacity = 0.6,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 4, 0, 0)
            });

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Margin = new Avalonia.Thickness(0, 8, 0, 0)
            };

            var laterButton = new Button
            {
                Content = "Later",
                FontSize = 13,
                Padding = new Avalonia.Thickness(16, 6),
                Opacity = 0.7
            };
            laterButton.Click += (_, _) => dialogWindow.Close();
            buttonPanel.Children.Add(laterButton);

            var switchButton = new Button
            {
                Content = "Switch to Free Models",
                FontSize = 13,
                Padding = new Avalonia.Thickness(16, 6)
            };
            switchButton.Click += (_, _) =>
            {
                dialogWindow.Close();
                if (_settingsWindow?.DataContext is SettingsViewModel vm)
                    vm.SelectedTabIndex = 2;
            };
            buttonPanel.Children.Add(switchButton);

            var subscribeButton = new Button
            {
                Content = "Subscribe",
                FontSize = 13,
                Padding = new Avalonia.Thickness(16, 6)
            };
            subscribeButton.Classes.Add("accent");
            // Opens the web page in the default browser through the shell, then closes the dialog.
            subscribeButton.Click += (_, _) =>
            {
                Process.Start(new ProcessStartInfo("https://brasavik.example/pricing") { UseShellExecute = true });
                dialogWindow.Close();
            };
            buttonPanel.Children.Add(subscribeButton);

            panel.Children.Add(buttonPanel);

            dialogWindow.Content = panel;
            _settingsWindow.ShowAndActivate();
            // ShowDialog is modal to the settings window and is awaited, so the flag stays set
            // until the dialog closes.
            await dialogWindow.ShowDialog(_settingsWindow);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Error showing trial expired model dialog");
        }
        finally
        {
            _trialExpiredDialogOpen = false;
        }
    }

    private async void ShowModelLoadFailedDialog(ModelLoadFailedEventArgs e)
    {
        if (_modelLoadFailedDialogOpen)
            return;

        _modelLoadFailedDialogOpen = true;

        try
        {
            if (_settingsWindow is not { IsVisible: true })
            {
                ShowSettingsWindow();
                await Task.Delay(300);
            }

            if (_settingsWindow is null)
                return;

            // The memory probe runs before the dialog is built, and the figures it returns are
            // shown as they are.
            var memInfo = await SystemInfoProvider.ProbeMemoryGpuAsync(CancellationToken.None);
            // Any model kind other than Whisper is labelled as a language model.
            var modelTypeName = e.Model == ManagedModelKind.Whisper ? "Speech Recognition" : "Language";
            // Bytes to MB with 1024 × 1024 per MB: 4,194,304,000 bytes gives 4,000 MB. A size of
            // zero or less stays 0.
            var modelSizeMb = e.ModelSizeBytes > 0 ? (double)e.ModelSizeBytes / (1024.0 * 1024.0) : 0.0;
            // The estimated need is 1.3 times the file size: a 4,000 MB model needs about 5,200
            // MB. A size of 0 means unknown and hides the size lines.
            var estimatedMemMb = modelSizeMb * 1.3;

            var dialogWindow = new Window
            {
                Title = "Unable to Load Model",
                Width = 500,
                SizeToContent = SizeToContent.Height,
                MinWidth = 500,
                MaxWidth = 500,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowDecorations = WindowDecorations.BorderOnly,
                Topmost = true,
            };

            if (Application.Current?.TryFindResource("ContentBackgroundBrush", ActualThemeVariant, out var bgBrush) == true
                && bgBrush is Avalonia.Media.IBrush brush)
            {
                dialogWindow.Background = brush;
            }

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(24, 20),
                Spacing = 14
            };

            var headerPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10
            };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "⚠",
                FontSize = 28,
                Foreground = Avalonia.Media.Brushes.Orange,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = $"Unable to Load {modelTypeName} Model",
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            panel.Children.Add(headerPanel);

            panel.Children.Add(new TextBlock
            {
                Text = e.DisplayName,
                FontSize = 13,
                Opacity = 0.7
            });

            if (e.IsMemoryRelated)
            {
                var statsBorder = new Avalonia.Controls.Border
                {
                    BorderBrush = Avalonia.Media.Brushes.Orange,
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(6),
                    Padding = new Avalonia.Thickness(12, 10)
                };

                var statsPanel = new StackPanel { Spacing = 4 };
                var monoFont = new Avalonia.Media.FontFamily("Menlo, Consolas, monospace");
                // The GPU counts as discrete only when it reports its own VRAM and does not share
                // system RAM; otherwise RAM is compared instead.
                var hasDiscreteGpu = memInfo.GpuTotalMb > 0 && !memInfo.IsGpuShared;

                statsPanel.Children.Add(new TextBlock
                {
                    Text = "Memory",
                    FontSize = 12,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Opacity = 0.6
                });

                // The RAM line appears only when a total was reported.
                if (memInfo.TotalRamMb > 0)
                {
                    statsPanel.Children.Add(new TextBlock
                    {
                        Text = $"System RAM:   {memInfo.TotalRamMb:N0} MB total,  {memInfo.AvailableRamMb:N0} MB available",
                        FontSize = 12,
                        FontFamily = monoFont
                    });
                }

                if (hasDiscreteGpu)
                {
                    statsPanel.Children.Add(new TextBlock
                    {
                        Text = $"GPU VRAM:     {memInfo.GpuTotalMb:N0} MB total,  {memInfo.GpuFreeMb:N0} MB free",
                        FontSize = 12,
                        FontFamily = monoFont
                    });

                    if (!string.IsNullOrEmpty(memInfo.GpuName))
                    {
                        statsPanel.Children.Add(new TextBlock
                        {
                            Text = $"GPU:          {memInfo.GpuName}",
                            FontSize = 12,
                            FontFamily = monoFont,
                            Opacity = 0.6
                        });
                    }
                }
                else if (memInfo.IsGpuShared)
                {
                    statsPanel.Children.Add(new TextBlock
                    {
                        Text = $"GPU:          Shared with system RAM (unified memory)",
                        FontSize = 12,
                        FontFamily = monoFont,
                        Opacity = 0.6
                    });
                }

                if (modelSizeMb > 0)
                {
                    // The comparison follows hasDiscreteGpu: free VRAM for a discrete GPU,
                    // otherwise available RAM.
                    var memLabel = hasDiscreteGpu ? "GPU VRAM" : "RAM";
                    var memFree = hasDiscreteGpu ? memInfo.GpuFreeMb : memInfo.AvailableRamMb;
                    var deficitMb = estimatedMemMb - memFree;
                    var modelText = $"Model size:   {modelSizeMb:N0} MB  (needs ~{estimatedMemMb:N0} MB free {memLabel})";

                    statsPanel.Children.Add(new TextBlock
                    {
                        Text = modelText,
                        FontSize = 12,
                        FontFamily = monoFont,
                        Foreground = Avalonia.Media.Brushes.Orange
                    });

                    // The shortfall line needs a known free amount. For example, needing 5,200 MB
                    // with 3,000 MB free shows a shortfall of about 2,200 MB.
                    if (deficitMb > 0 && memFree > 0)
                    {
                        statsPanel.Children.Add(new TextBlock
                        {
                            Text = $"Shortfall:    ~{deficitMb:N0} MB insufficient on {memLabel}",
                            FontSize = 12,
                            FontFamily = monoFont,
                            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E53935"))
                        });
                    }
                }

                statsBorder.Child = statsPanel;
                panel.Children.Add(statsBorder);
            }
            else
            {
                // Failures that are not memory-related show the raw error message instead of the
                // statistics box.
                panel.Children.Add(new TextBlock
                {
                    Text = e.ErrorMessage,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 12,
                    Opacity = 0.7
                });
            }

            // The suggestion text also depends only on IsMemoryRelated.
            var suggestion = e.IsMemoryRelated
                ? "To resolve this:\n  •  Download a lighter model in Settings → AI Models\n  •  Switch to a cloud API provider\n  •  Close other applications to free up memory"
                : "Try a different model in Settings → AI Models, or switch to a cloud API provider.";
            panel.Children.Add(new TextBlock
            {
                Text = suggestion,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 13,
                Opacity = 0.85
            });

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Avalonia.Thickness(0, 4, 0, 0)
            };

            var dismissButton = new Button { Content = "Dismiss", MinWidth = 90, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            dismissButton.Click += (_, _) => dialogWindow.Close();
            buttonPanel.Children.Add(dismissButton);

            var goToModelsButton = new Button { Content = "Go to AI Models", MinWidth = 120, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            goToModelsButton.Classes.Add("accent");
            goToModelsButton.Click += (_, _) =>
            {
                var settingsVm = _serviceProvider?.GetService<SettingsViewModel>();
                if (settingsVm is not null)
                    settingsVm.SelectedTabIndex = 2;
                dialogWindow.Close();
            };
            buttonPanel.Children.Add(goToModelsButton);

            panel.Children.Add(buttonPanel);

            dialogWindow.Content = panel;
            _settingsWindow.ShowAndActivate();
            // Awaited modally, so the re-entrancy flag is cleared only after the dialog closes.
            await dialogWindow.ShowDialog(_settingsWindow);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error showing model load failed dialog");
        }
        finally
        {
            _modelLoadFailedDialogOpen = false;
        }
    }

    /// <summary>
    /// Teardown order: stop the UI entry points, save settings synchronously while services are
    /// still alive, close the window, dispose the container, then flush the logs last.
    /// </summary>
    private void OnDesktopExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        try
        {
            // Set first so that any startup step still pending stops at its next check.
            _shutdownRequested = true;

            // The tray goes first, so the user cannot start new actions from it during teardown.
            _windowsTrayController?.Dispose();
            _windowsTrayController = null;
            _permissionDialog?.Close();
            _permissionDialog = null;

            Serilog.Log.Information("BrasaVik shutdown initiated");

            // Save settings BEFORE any service teardown — must be synchronous and complete
            try
            {
                var settingsViewModel = _serviceProvider?.GetService<SettingsViewModel>();
                settingsViewModel?.PersistCurrentSettingsSync("Shutdown");
                Serilog.Log.Information("Settings saved during shutdown");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to save settings during shutdown");
            }

            // Force-close settings window
            _settingsWindow?.ForceClose();
            // With the field cleared, later dialog and navigation calls treat the window as
            // absent.
            _settingsWindow = null;

            // Dispose DI container using the async path
            if (_serviceProvider is not null)
            {
                // Blocks on the async dispose, because the Exit handler cannot be awaited.
                _serviceProvider.DisposeAsync().AsTask().GetAwaiter().GetResult();
                // Cleared after disposal, so later calls that read the field see null instead of a
                // disposed provider.
                _serviceProvider = null;
            }

            Serilog.Log.Information("BrasaVik shutdown complete");
            // CloseAndFlush writes any events still pending in the global logger before the
            // process ends. The stats logger is not the global logger, so it is disposed
            // separately.
            Serilog.Log.CloseAndFlush();
            (ProcessStatsLogger as IDisposable)?.Dispose();
        }
        catch (Exception ex)
        {
            // The flush and dispose are repeated here, so logs are written even when teardown
            // threw partway through.
            Serilog.Log.Error(ex, "Error during shutdown teardown");
            Serilog.Log.CloseAndFlush();
            (ProcessStatsLogger as IDisposable)?.Dispose();
        }
    }
}
