using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// Captures system-audio output (every app) on macOS via ScreenCaptureKit, delegating to the native
/// <c>libBrasaVikLoopback.dylib</c>.
/// Gated: requires macOS ≥ 13 and Screen-Recording permission; otherwise the service reports unavailable and
/// the rest of the app keeps working (mic-only).
/// </summary>
public sealed class ScreenCaptureKitAudioService : ISystemAudioCaptureService, IDisposable
{
    /// <summary>
    /// The resolver below matches on this exact name, without the ".dylib" suffix, so it must stay
    /// equal to the name used in every DllImport.
    /// </summary>
    private const string NativeLib = "libBrasaVikLoopback";

    private readonly IPermissionCheckService _permissions;
    private readonly ILogger<ScreenCaptureKitAudioService> _logger;

    private nint _ctx;                                              // LoopbackContext*
    private LoopbackAudioCallback? _callback;                       // pinned so the GC doesn't collect the fn ptr
    /// <summary>
    /// A default GCHandle is unallocated, so Cleanup can check IsAllocated and free it at most
    /// once, even after a start that failed early.
    /// </summary>
    private GCHandle _callbackHandle;
    private bool _started;
    private bool _disposed;

    // P/Invoke fails when libBrasaVikLoopback.dylib isn't present/loadable.
    // Probe once and cache it — NativeLibrary.TryLoad is a real dlopen, and StartAsync() is hit on every
    // dictation start; no need to keep the dylib loaded for the process lifetime after the probe.
    private static readonly Lazy<bool> DylibLoadable = new(() =>
    {
        try
        {
            if (NativeLibrary.TryLoad(NativeLib, typeof(ScreenCaptureKitAudioService).Assembly, searchPath: null, out var handle))
            {
                // The probe only answers "can it load"; the handle the DllImport calls use comes
                // from the resolver, so this one is released straight away.
                NativeLibrary.Free(handle);
                return true;
            }
        }
        catch
        {
            // fall through: treat as unavailable
        }
        return false;
    });

    /// <summary>
    /// SetDllImportResolver may be set only once per assembly, which the static constructor
    /// guarantees; a second registration for the same assembly throws.
    /// </summary>
    static ScreenCaptureKitAudioService()
    {
        // Look for the bundled dylib in the app's base folder.
        NativeLibrary.SetDllImportResolver(typeof(ScreenCaptureKitAudioService).Assembly,
            (name, _, _) =>
            {
                if (name == NativeLib)
                {
                    var bundled = Path.Combine(AppContext.BaseDirectory, $"{NativeLib}.dylib");
                    if (File.Exists(bundled) && NativeLibrary.TryLoad(bundled, out var h))
                    {
                        return h;
                    }
                }
                // Returning zero hands resolution back to the runtime's default search, so a
                // system-wide copy of the library can still be found.
                return IntPtr.Zero;
            });
    }

    public ScreenCaptureKitAudioService(IPermissionCheckService permissions, ILogger<ScreenCaptureKitAudioService> logger)
    {
        _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>macOS ≥ 13 + the native dylib present. (The per-session Screen-Recording check happens in <see cref="StartAsync"/>.)</summary>
    public bool IsAvailable => OperatingSystem.IsMacOSVersionAtLeast(13) && DylibLoadable.Value;

    public event EventHandler<SystemAudioDataEventArgs>? AudioDataAvailable;

    public async Task<bool> StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeated start is a no-op that reports success and creates no second native context.
        if (_started)
        {
            return true;
        }
        if (!IsAvailable)
        {
            _logger.LogInformation("System-audio loopback unavailable (macOS<13 or libBrasaVikLoopback missing) — mic-only");
            return false;
        }

        // Pre-check Screen-Recording permission WITHOUT triggering the system prompt if we already have it. If we
        // don't have it, request once (the OS shows the prompt), then check again.
        if (!await EnsureScreenRecordingPermissionAsync())
        {
            _logger.LogWarning("Screen-recording permission denied — system audio unavailable (mic-only)");
            return false;
        }

        try
        {
            // Create runs before the callback is set up, so a null context can return without
            // Cleanup because nothing has been allocated yet.
            _ctx = Loopback_Create();
            if (_ctx == IntPtr.Zero)
            {
                _logger.LogWarning("Loopback_Create returned null — system audio unavailable (mic-only)");
                return false;
            }

            // The delegate is kept in a field and held by a GCHandle before its pointer reaches
            // native code; if it were collected, native code would call into a freed thunk.
            _callback = OnNativeAudio;
            _callbackHandle = GCHandle.Alloc(_callback);
            var cbPtr = Marshal.GetFunctionPointerForDelegate(_callback);
            // userData is unused; the instance is reached through the delegate's target.
            int rc = Loopback_Start(_ctx, cbPtr, IntPtr.Zero);
            if (rc != 0)
            {
                _logger.LogWarning("Loopback_Start failed (rc={Rc}) — system audio unavailable (mic-only)", rc);
                Cleanup();
                return false;
            }

            // _started becomes true only after rc == 0, so StopAsync does nothing after any failed
            // start.
            _started = true;
            _logger.LogInformation("ScreenCaptureKit system-audio loopback started");
            return true;
        }
        catch (DllNotFoundException ex)
        {
            _logger.LogWarning(ex, "libBrasaVikLoopback not found at start — system audio unavailable (mic-only)");
            Cleanup();
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error starting system-audio loopback — mic-only");
            Cleanup();
            return false;
        }
    }

    // Test seam: check Screen-Recording permission without prompting; request + recheck if not granted.
    internal async Task<bool> EnsureScreenRecordingPermissionAsync()
    {
        if (await _permissions.HasScreenRecordingPermissionAsync())
        {
            return true;
        }
        // Trigger the native prompt, then re-check.
        await _permissions.RequestScreenRecordingPermissionAsync();
        return await _permissions.HasScreenRecordingPermissionAsync();
    }

    /// <summary>
    /// This is invoked from native code, so every exception is caught here and never unwinds
    /// through the native frames.
    /// </summary>
    private void OnNativeAudio(nint pcm, int len, double timestampSeconds)
    {
        try
        {
            if (pcm == IntPtr.Zero || len <= 0)
            {
                return;
            }
            // Copy out of the native buffer.
            var buf = new byte[len];
            // Subscribers get their own array, so they do not depend on how long the native buffer
            // lives.
            Marshal.Copy(pcm, buf, 0, len);
            AudioDataAvailable?.Invoke(this, new SystemAudioDataEventArgs
            {
                Pcm = buf,
                Timestamp = TimeSpan.FromSeconds(timestampSeconds),
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "System-audio callback handler threw (swallowed at the native boundary)");
        }
    }

    public Task StopAsync()
    {
        if (!_started)
        {
            return Task.CompletedTask;
        }
        Cleanup();
        return Task.CompletedTask;
    }

    private void Cleanup()
    {
        // Stop and Destroy each have their own try, so a throw from Stop still lets Destroy run
        // and the handle still gets freed.
        try { if (_ctx != IntPtr.Zero) Loopback_Stop(_ctx); }
        catch (Exception ex) { _logger.LogDebug(ex, "Loopback_Stop threw"); }
        try { if (_ctx != IntPtr.Zero) Loopback_Destroy(_ctx); }
        catch (Exception ex) { _logger.LogDebug(ex, "Loopback_Destroy threw"); }
        // Zeroing the context lets Cleanup run again, for example Stop and then Dispose, without
        // touching a destroyed context.
        _ctx = IntPtr.Zero;
        if (_callbackHandle.IsAllocated)
        {
            _callbackHandle.Free();
        }
        _callback = null;
        _started = false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before Cleanup, so any later StartAsync throws ObjectDisposedException.
        _disposed = true;
        Cleanup();
    }

    // ---- P/Invoke into the native loopback library ----

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LoopbackAudioCallback(nint pcm, int len, double timestampSeconds);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Loopback_Create")]
    private static extern nint Loopback_Create();

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Loopback_Start")]
    private static extern int Loopback_Start(nint ctx, nint callback, nint userData);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Loopback_Stop")]
    private static extern void Loopback_Stop(nint ctx);

    [DllImport(NativeLib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Loopback_Destroy")]
    private static extern void Loopback_Destroy(nint ctx);
}
