/*
 * Watches the system audio device list through a CoreAudio property listener registered in the
 * constructor, and turns each burst of native callbacks into a single DevicesChanged event. Every
 * callback cancels the pending debounce timer and starts a new one, so the event fires only after
 * the list has been quiet for the full delay. Each firing also stamps LastChangeUtc and increments
 * ChangeCount. Dispose stops further timers under the same lock the callback uses, then removes
 * the listener if registration succeeded.
 */
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IAudioDeviceChangeNotifier"/> using
/// CoreAudio's AudioObjectAddPropertyListener API with the
/// <c>kAudioHardwarePropertyDevices</c> property selector.
///
/// <para>CoreAudio fires the listener for every device add/remove (USB
/// plug-in, Bluetooth pair, Aggregate Device creation, etc.). We debounce
/// at 800 ms and publish <see cref="DevicesChanged"/> once per burst.</para>
/// </summary>
public sealed class MacOSAudioDeviceChangeNotifier : IAudioDeviceChangeNotifier, IDisposable
{
    private readonly ILogger<MacOSAudioDeviceChangeNotifier> _logger;
    /// <summary>
    /// Held in a field so the GC cannot collect the delegate while CoreAudio still holds its
    /// function pointer, and so the same instance can be passed to the remove call in Dispose.
    /// </summary>
    private readonly AudioObjectPropertyListenerProc _listenerDelegate;
    /// <summary>
    /// Replaced on every callback and guarded by _debounceLock, because callbacks arrive on
    /// CoreAudio threads while Dispose may run on another thread.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    private readonly object _debounceLock = new();
    private bool _disposed;
    /// <summary>
    /// Set only when the add call returned 0; Dispose removes the listener only in that case.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// UTC ticks of the last raised event, 0 meaning none yet; written from a thread-pool task,
    /// hence the volatile and interlocked access.
    /// </summary>
    private long _lastChangeTicks;
    private int _changeCount;

    private const uint kAudioObjectSystemObject = 1;
    private const uint kAudioObjectPropertyScopeGlobal = 0x676c6f62;
    private const uint kAudioObjectPropertyElementMain = 0;
    private const uint kAudioHardwarePropertyDevices = 0x64657623; // 'dev#'

    private const string CoreAudioLib = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(800);

    public event EventHandler? DevicesChanged;

    public DateTime? LastChangeUtc
    {
        get
        {
            long ticks = Volatile.Read(ref _lastChangeTicks);
            return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
        }
    }

    public int ChangeCount => Volatile.Read(ref _changeCount);

    public MacOSAudioDeviceChangeNotifier(ILogger<MacOSAudioDeviceChangeNotifier> logger)
    {
        _logger = logger;
        _listenerDelegate = OnDevicesPropertyChanged;
        // A registration failure is logged rather than thrown, so construction still succeeds, but
        // no callbacks arrive and DevicesChanged is never raised.
        RegisterListener();
    }

    private void RegisterListener()
    {
        var address = new AudioObjectPropertyAddress
        {
            mSelector = kAudioHardwarePropertyDevices,
            mScope = kAudioObjectPropertyScopeGlobal,
            mElement = kAudioObjectPropertyElementMain,
        };

        int status = AudioObjectAddPropertyListener(
            kAudioObjectSystemObject,
            ref address,
            _listenerDelegate,
            IntPtr.Zero);

        if (status == 0)
        {
            _registered = true;
            _logger.LogInformation("CoreAudio device change listener registered");
        }
        else
        {
            _logger.LogWarning(
                "Failed to register CoreAudio device change listener (status={Status})",
                status);
        }
    }

    /// <summary>
    /// Runs on a CoreAudio thread for each device-list change, ignores all of its arguments and
    /// returns 0 to report no error.
    /// </summary>
    private int OnDevicesPropertyChanged(
        uint inObjectID,
        uint inNumberAddresses,
        IntPtr inAddresses,
        IntPtr inClientData)
    {
        _logger.LogDebug("CoreAudio device list changed notification received");

        CancellationToken token;
        lock (_debounceLock)
        {
            if (_disposed) return 0;
            // Cancelling the previous token collapses the burst: with callbacks at 0, 300 and 500
            // ms, the first two delays are cancelled and the event fires once at about 1300 ms.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;
        }

        // Passing the token to Task.Run as well means a timer cancelled before it is scheduled
        // never runs at all.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DebounceDelay, token);
                // Rechecks the token so a cancellation racing with the end of the delay does not
                // raise the event.
                if (!token.IsCancellationRequested)
                {
                    Volatile.Write(ref _lastChangeTicks, DateTime.UtcNow.Ticks);
                    Interlocked.Increment(ref _changeCount);
                    _logger.LogInformation("Audio device list changed — raising DevicesChanged");
                    // Handlers run on a thread-pool thread, not on the caller's thread or
                    // CoreAudio's thread.
                    DevicesChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                // Debounce restarted, intermediate notifications collapsed.
            }
        }, token);

        return 0;
    }

    public void Dispose()
    {
        lock (_debounceLock)
        {
            if (_disposed) return;
            // Setting _disposed under the lock makes any later callback return before creating a
            // timer.
            _disposed = true;
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }

        // Removal runs outside the lock, and a failure is only logged at Debug level.
        if (_registered)
        {
            var address = new AudioObjectPropertyAddress
            {
                mSelector = kAudioHardwarePropertyDevices,
                mScope = kAudioObjectPropertyScopeGlobal,
                mElement = kAudioObjectPropertyElementMain,
            };

            int status = AudioObjectRemovePropertyListener(
                kAudioObjectSystemObject,
                ref address,
                _listenerDelegate,
                IntPtr.Zero);

            if (status == 0)
                _logger.LogDebug("CoreAudio device change listener removed");
            else
                _logger.LogDebug(
                    "Failed to remove CoreAudio device change listener (status={Status})",
                    status);
        }
    }

    #region CoreAudio interop

    private struct AudioObjectPropertyAddress
    {
        public uint mSelector;
        public uint mScope;
        public uint mElement;
    }

    /// <summary>
    /// Cdecl matches the C calling convention CoreAudio uses to invoke the listener.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AudioObjectPropertyListenerProc(
        uint inObjectID,
        uint inNumberAddresses,
        IntPtr inAddresses,
        IntPtr inClientData);

    [DllImport(CoreAudioLib)]
    private static extern int AudioObjectAddPropertyListener(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        AudioObjectPropertyListenerProc inListener,
        IntPtr inClientData);

    [DllImport(CoreAudioLib)]
    private static extern int AudioObjectRemovePropertyListener(
        uint inObjectID,
        ref AudioObjectPropertyAddress inAddress,
        AudioObjectPropertyListenerProc inListener,
        IntPtr inClientData);

    #endregion
}
