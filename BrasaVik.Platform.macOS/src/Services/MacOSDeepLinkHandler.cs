using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Platform.macOS.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IDeepLinkHandler"/>.
/// Registers an AppleEvent handler for <c>kAEGetURL</c> events (the mechanism
/// macOS uses to deliver inbound <c>brasavik://</c> URLs to a running app).
/// </summary>
/// <remarks>
/// <para>
/// <strong>Background:</strong> When a URL whose scheme is declared in
/// <c>CFBundleURLTypes</c> within <c>Info.plist</c> is opened, macOS packages
/// the URL as a <c>kAEGetURL</c> Apple Event and delivers it to the running
/// process.
/// </para>
/// <para>
/// <strong>Handler registration strategy:</strong> We load Carbon.framework
/// directly via DllImport (CarbonLib constant) and call AEInstallEventHandler
/// inside a try/catch in Register(), so any exception thrown at that point is
/// caught and logged rather than crashing the process.
/// </para>
/// </remarks>
[SupportedOSPlatform("macos")]
public sealed class MacOSDeepLinkHandler : IDeepLinkHandler, IDisposable
{
    private const string CarbonLib = "/System/Library/Frameworks/Carbon.framework/Carbon";

    /// <summary>Four-character type / creator codes used by AEInstallEventHandler.</summary>
    private const uint kInternetEventClass = 0x4755524C; // 'GURL'
    private const uint kAEGetURL = 0x4755524C;            // 'GURL'

    /// <summary>AEDesc type / parameter keyword for the URL string.</summary>
    private const uint typeUTF8Text     = 0x75746638; // 'utf8'
    private const uint typeWildCard     = 0x2A2A2A2A; // '****'
    private const uint keyDirectObject  = 0x2D2D2D2D; // '----'

    private readonly ILogger<MacOSDeepLinkHandler> _logger;
    private readonly AEEventHandlerUPP _handlerDelegate;  // kept GC-safe (delegate must not be collected while pinned in Carbon)
    private readonly System.Threading.SynchronizationContext? _uiContext;
    private bool _registered;
    private bool _disposed;

    // -------------------------------------------------------------------------
    // P/Invoke declarations (Carbon.framework)
    // -------------------------------------------------------------------------

    [DllImport(CarbonLib, EntryPoint = "AEInstallEventHandler")]
    private static extern int AEInstallEventHandler(
        uint theAEEventClass,
        uint theAEEventID,
        AEEventHandlerUPP handler,
        nint handlerRefCon,
        [MarshalAs(UnmanagedType.Bool)] bool isSysHandler);

    [DllImport(CarbonLib, EntryPoint = "AERemoveEventHandler")]
    private static extern int AERemoveEventHandler(
        uint theAEEventClass,
        uint theAEEventID,
        AEEventHandlerUPP handler,
        [MarshalAs(UnmanagedType.Bool)] bool isSysHandler);

    [DllImport(CarbonLib, EntryPoint = "AEGetParamDesc")]
    private static extern int AEGetParamDesc(
        nint theAppleEvent,
        uint theAEKeyword,
        uint desiredType,
        ref AEDesc result);

    [DllImport(CarbonLib, EntryPoint = "AEGetDescDataSize")]
    private static extern nint AEGetDescDataSize(ref AEDesc theAEDesc);

    [DllImport(CarbonLib, EntryPoint = "AEGetDescData")]
    private static extern int AEGetDescData(ref AEDesc theAEDesc, nint dataPtr, nint maximumSize);

    [DllImport(CarbonLib, EntryPoint = "AEDisposeDesc")]
    private static extern int AEDisposeDesc(ref AEDesc theAEDesc);

    /// <summary>
    /// Minimal representation of the AEDesc Carbon struct (ABI stable).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AEDesc
    {
        public uint   DescriptorType;
        public nint   DataHandle;
    }

    /// <summary>AE event handler delegate type</summary>
    private delegate void AEEventHandlerUPP(nint theAppleEvent, nint reply, nint handlerRefCon);

    /// <inheritdoc />
    public event Action<Uri>? DeepLinkReceived;

    // -------------------------------------------------------------------------

    /// <param name="logger">Logger instance.</param>
    public MacOSDeepLinkHandler(ILogger<MacOSDeepLinkHandler> logger)
    {
        _logger         = logger;
        // The same delegate instance is passed to both install and remove, and it must stay
        // reachable for as long as Carbon may call it.
        _handlerDelegate = HandleAppleEvent;
        // This captures the constructing thread's context. If the handler is built off the UI
        // thread, the context is null and subscribers run on whichever thread delivers the event.
        _uiContext      = System.Threading.SynchronizationContext.Current;
    }

    // -------------------------------------------------------------------------
    // IDeepLinkHandler
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    /// <remarks>
    /// If Carbon.framework is unavailable, the call logs an error and completes
    /// without propagating the exception, so the process continues to start normally.
    /// </remarks>
    [SupportedOSPlatform("macos")]
    public void Register()
    {
        // Register is idempotent. Every failure path below leaves _registered false, so a later
        // call can retry and Dispose skips removal.
        if (_registered) return;

        try
        {
            // Ensure the NSAppleEventManager singleton is initialized.
            nint mgrClass = HIServices.objc_getClass("NSAppleEventManager");
            nint selSharedAEM = HIServices.sel_registerName("sharedAppleEventManager");
            nint aem = HIServices.objc_msgSend(mgrClass, selSharedAEM);
            // A nil manager leaves nothing registered. Startup continues without deep links.
            if (aem == nint.Zero)
            {
                _logger.LogWarning("NSAppleEventManager sharedAppleEventManager returned nil — " +
                    "deep link registration skipped");
                return;
            }

            // Install our handler for kAEGetURL / kInternetEventClass requests.
            int err = AEInstallEventHandler(
                kInternetEventClass,
                kAEGetURL,
                _handlerDelegate,
                nint.Zero,
                isSysHandler: false);

            // A nonzero result means the handler is not installed, so the object must not be
            // marked registered.
            if (err != 0)
            {
                _logger.LogWarning("AEInstallEventHandler returned {Error} — deep link URL scheme " +
                    "events may not be received", err);
                return;
            }

            _registered = true;
            _logger.LogInformation("macOS deep link handler registered for brasavik:// URL scheme");
        }
        catch (Exception ex)
        {
            // Carbon.framework could not be loaded or the registration failed.
            _logger.LogError(ex, "Failed to register macOS deep link handler");
        }
    }

    /// <inheritdoc />
    public void HandleUri(Uri uri)
    {
        _logger.LogInformation("Deep link received (manual dispatch): {Uri}", uri);

        // Route through DispatchOnUiThread so the main process flow is consistent.
        DispatchOnUiThread(uri);
    }

    // -------------------------------------------------------------------------
    // AEEventHandler implementation
    // -------------------------------------------------------------------------

    private void HandleAppleEvent(nint theAppleEvent, nint reply, nint handlerRefCon)
    {
        try
        {
            // Extract the URL string from the Apple Event descriptor.
            string? urlString = ExtractUrlStringFromAppleEvent(theAppleEvent);

            // This is null or empty when neither parameter lookup succeeds or the descriptor
            // carries no bytes.
            if (string.IsNullOrWhiteSpace(urlString))
            {
                _logger.LogWarning(
                    "Received kAEGetURL Apple Event but could not extract URL string");
                return;
            }

            _logger.LogInformation("Received deep link Apple Event: {Url}", urlString);

            // Only absolute URIs reach subscribers. Relative or malformed strings are logged and
            // dropped.
            if (!Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
            {
                _logger.LogWarning("Could not parse deep link URL: {Url}", urlString);
                return;
            }

            DispatchOnUiThread(uri);
        }
        catch (Exception ex)
        {
            // Must not let unhandled exceptions escape into Carbon/AppKit frames.
            _logger.LogError(ex, "Error processing kAEGetURL Apple Event");
        }
    }

    /// <summary>
    /// Posts the callback to <see cref="_uiContext"/> if one was captured at
    /// construction time, otherwise invokes <see cref="DeepLinkReceived"/>
    /// directly on the calling thread.
    /// </summary>
    private void DispatchOnUiThread(Uri uri)
    {
        if (_uiContext != null)
        {
            // Post is asynchronous, so HandleAppleEvent returns before subscribers run. Their
            // exceptions are caught in FireEvent, not in the catch above.
            _uiContext.Post(_ => FireEvent(uri), null);
        }
        else
        {
            FireEvent(uri);
        }
    }

    private void FireEvent(Uri uri)
    {
        try
        {
            // Subscribers are invoked in order. An exception from one skips the rest and is only
            // logged.
            DeepLinkReceived?.Invoke(uri);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in DeepLinkReceived handler for {Uri}", uri);
        }
    }

    // -------------------------------------------------------------------------
    // AEDesc helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Extracts the URL string from the direct-object parameter of an Apple Event
    /// descriptor.  The Apple Event carries the URL as a <c>typeUTF8Text</c>
    /// value inside the <c>keyDirectObject</c> parameter (<c>'----'</c>).
    /// </summary>
    private static string? ExtractUrlStringFromAppleEvent(nint theAppleEvent)
    {
        // The descriptor starts zeroed, so it is a null descriptor until AEGetParamDesc fills it.
        var paramDesc = new AEDesc();

        // Try typeUTF8Text first (preferred encoding for URL delivery)
        int paramErr = AEGetParamDesc(theAppleEvent, keyDirectObject, typeUTF8Text, ref paramDesc);

        if (paramErr != 0)
        {
            // Fall back to typeWildCard and accept whatever shape is present
            paramErr = AEGetParamDesc(
                theAppleEvent,
                keyDirectObject,
                typeWildCard,
                ref paramDesc);

            // Both lookups failed. Return before the try, so no descriptor is disposed.
            if (paramErr != 0)
                return null;
        }

        try
        {
            // Determine the data size of the descriptor
            nint dataSize = AEGetDescDataSize(ref paramDesc);
            // A zero or negative size yields null without allocating.
            if (dataSize <= 0)
                return null;

            nint buffer = Marshal.AllocHGlobal((int)dataSize);
            try
            {
                // On failure the buffer is still freed by the inner finally, and the descriptor by
                // the outer one.
                if (AEGetDescData(ref paramDesc, buffer, dataSize) != 0)
                    return null;

                return Marshal.PtrToStringUTF8(buffer, (int)dataSize);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            // Always free the Carbon descriptor to prevent a memory leak.
            AEDisposeDesc(ref paramDesc);
        }
    }

    // -------------------------------------------------------------------------
    // IDisposable
    // -------------------------------------------------------------------------

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops.
        if (_disposed) return;
        _disposed = true;

        // Removal is attempted only if installation succeeded. A failed Register leaves nothing to
        // remove.
        if (_registered)
        {
            AERemoveEventHandler(
                kInternetEventClass,
                kAEGetURL,
                _handlerDelegate,
                isSysHandler: false);
            _registered = false;
        }
    }
}
