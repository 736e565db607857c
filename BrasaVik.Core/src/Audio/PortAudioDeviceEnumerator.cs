using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using PortAudioSharp;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Caches the input-device list for three seconds and rebuilds it after device-change or wake
/// events; every PortAudio call runs under the process-wide lock shared with other PortAudio users.
/// </summary>
public class PortAudioDeviceEnumerator : IAudioDeviceEnumerator, IDisposable
{
    /// <summary>
    /// Shared with every other PortAudio user, so a reinitialize here cannot interleave with stream
    /// open or close elsewhere.
    /// </summary>
    private static readonly object PaLock = PortAudioLock.Instance;
    private readonly ILogger<PortAudioDeviceEnumerator> _logger;
    private readonly IAudioCaptureDriver? _captureDriver;
    private readonly Func<bool>? _isExternalStreamOpen;
    private readonly IAudioDeviceChangeNotifier? _deviceChangeNotifier;
    private readonly ISleepWakeNotifier? _sleepWakeNotifier;
    private volatile bool _disposed;
    private IReadOnlyList<AudioDevice>? _cachedDevices;
    private DateTime _cachedAtUtc;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(3);
    private volatile bool _deviceListDirty;
    /// <summary>
    /// Bumped on every invalidation; a scan only publishes if the generation it started with is
    /// still current.
    /// </summary>
    private int _cacheGeneration;
    private static readonly TimeSpan RecoveryCooldown = TimeSpan.FromMinutes(15);

    // Empty-result re-enumeration schedule: re-enumerate at growing intervals
    // until inputs reappear, then give up until the next trigger.
    private static readonly TimeSpan[] RecoveryDelays =
    {
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(120),
    };

    private readonly Func<IWakeWordService?>? _wakeWordAccessor;
    /// <summary>
    /// 0 or 1, set by CompareExchange so at most one recovery loop runs at a time.
    /// </summary>
    private int _recoveryInFlight;
    private readonly object _cacheLock = new();
    /// <summary>
    /// MinValue means no cooldown is active; set when a recovery loop runs out of delays.
    /// </summary>
    private DateTime _recoveryExhaustedUtc = DateTime.MinValue;
    private DateTime _lastFilterDumpUtc = DateTime.MinValue;
    private static readonly TimeSpan FilterDumpInterval = TimeSpan.FromSeconds(60);

    // Delay before the first post-wake enumeration, giving the audio endpoints
    // time to settle after resume.
    private static readonly TimeSpan PostWakeRefreshDelay = TimeSpan.FromSeconds(3);

    public PortAudioDeviceEnumerator(
        ILogger<PortAudioDeviceEnumerator> logger,
        IAudioCaptureDriver? captureDriver = null,
        Func<bool>? isExternalStreamOpen = null,
        IAudioDeviceChangeNotifier? deviceChangeNotifier = null,
        ISleepWakeNotifier? sleepWakeNotifier = null,
        Func<IWakeWordService?>? wakeWordAccessor = null)
    {
        _logger = logger;
        _captureDriver = captureDriver;
        _wakeWordAccessor = wakeWordAccessor;
        _isExternalStreamOpen = isExternalStreamOpen;
        _deviceChangeNotifier = deviceChangeNotifier;
        if (_deviceChangeNotifier is not null)
            _deviceChangeNotifier.DevicesChanged += OnDevicesChanged;
        _sleepWakeNotifier = sleepWakeNotifier;
        if (_sleepWakeNotifier is not null)
            _sleepWakeNotifier.SystemWoke += OnSystemWoke;
    }

    public void Dispose()
    {
        // Repeat calls are no-ops; background loops poll _disposed and stop at their next check.
        if (_disposed) return;
        _disposed = true;
        if (_deviceChangeNotifier is not null)
            _deviceChangeNotifier.DevicesChanged -= OnDevicesChanged;
        if (_sleepWakeNotifier is not null)
            _sleepWakeNotifier.SystemWoke -= OnSystemWoke;
    }

    private void OnSystemWoke(object? sender, EventArgs e)
    {
        // A resume is treated as a device-graph change: audio endpoints are often
        // re-created across a sleep even when the device list looks unchanged.
        // Dirty the device list and drop the cache now; the invalidation in
        // OnDevicesChanged also bumps the cache generation, so a scan still in
        // flight when the system wakes cannot re-cache its stale result.
        OnDevicesChanged(sender, e);

        // Then, after a settling delay, actively re-seed the cache so the first
        // dictation after wake works against a freshly enumerated device list.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(PostWakeRefreshDelay).ConfigureAwait(false);
                // Checked after each await because Dispose can land during the delay or the
                // refresh.
                if (_disposed) return;
                await ForceRefreshDeviceCacheAsync().ConfigureAwait(false);
                if (_disposed) return;
                // Re-seeds the cache; the refresh above invalidated it, so this call performs a
                // fresh scan.
                await GetInputDevicesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Post-wake device refresh failed");
            }
        });
    }

    private void OnDevicesChanged(object? sender, EventArgs e)
    {
        _deviceListDirty = true;
        // A genuine device change (including wake) grants a fresh
        // re-enumeration budget — see the RecoveryCooldown note.
        _recoveryExhaustedUtc = DateTime.MinValue;
        InvalidateCache();
    }

    private void InvalidateCache()
    {
        lock (_cacheLock)
        {
            _cachedDevices = null;
            _cacheGeneration++;
        }
    }

    /// <summary>
    /// Snapshot of the cache generation — taken BEFORE a scan starts, so an
    /// invalidation racing the scan can bump it and veto publishing a result
    /// enumerated against a device graph that was about to change.
    /// </summary>
    private int CurrentCacheGeneration
    {
        get { lock (_cacheLock) return _cacheGeneration; }
    }

    private bool TryGetCachedDevices(out IReadOnlyList<AudioDevice> devices)
    {
        lock (_cacheLock)
        {
            var cached = _cachedDevices;
            // An expired entry is treated as a miss but left in place; the next published scan
            // overwrites it.
            if (cached is not null && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
            {
                devices = cached;
                return true;
            }
        }
        // On a miss, callers get an empty array rather than null.
        devices = Array.Empty<AudioDevice>();
        return false;
    }

    /// <summary>
    /// Publishes a completed scan — but only if no device-change/wake
    /// invalidation (generation bump) landed while the scan was running;
    /// otherwise the result was enumerated against the pre-change device
    /// graph and must never seed the cache.
    /// </summary>
    private void SetCachedDevices(IReadOnlyList<AudioDevice> devices, int generation)
    {
        lock (_cacheLock)
        {
            // A generation mismatch means an invalidation ran during the scan, so this result is
            // dropped.
            if (generation != _cacheGeneration) return; // stale scan
            _cachedDevices = devices;
            _cachedAtUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Tears down and reinitializes PortAudio so the next enumeration picks up
    /// any newly-attached audio devices. Uses the same drain-with-cap pattern
    /// as <see cref="ForceReinitializeUnsafe"/>.
    /// </summary>
    public void RefreshDeviceCache()
    {
        TryRefreshDeviceCache();
    }

    /// <summary>
    /// Refreshes the device list unless an audio stream is blocking it.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when PortAudio was reinitialized and the device
    /// list is fresh. <see langword="false"/> when refresh is impossible right
    /// now and the caller must decide what to do next (see
    /// <see cref="ForceRefreshDeviceCacheAsync"/>).
    /// </returns>
    private bool TryRefreshDeviceCache()
    {
        if (_disposed) return false;
        // Drop the cache and invalidate any in-flight enumeration first, so the
        // next query performs a FRESH scan from PortAudio's current state even
        // when the refresh below is skipped.
        InvalidateCache();
        try
        {
            lock (PaLock)
            {
                if (!ForceReinitializeUnsafe()) return false;
                // Cleared only after a successful reinitialize; a skipped one leaves the list
                // dirty for the next scan.
                _deviceListDirty = false;
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RefreshDeviceCache failed");
            return false;
        }
    }

    /// <summary>
    /// Refreshes the device list ahead of a moment the caller needs it to be
    /// current — starting a recording.
    /// </summary>
    /// <remarks>
    /// When the wake-word stream is what blocks the refresh, it is closed and
    /// re-opened around the refresh (see
    /// <see cref="IWakeWordService.TryRunWithCaptureClosedAsync"/>).
    /// </remarks>
    public async Task<bool> ForceRefreshDeviceCacheAsync()
    {
        if (_disposed) return false;

        // ForceReinitializeUnsafe is a blocking call into PortAudio; take it off
        // the caller's thread.
        if (await Task.Run(TryRefreshDeviceCache).ConfigureAwait(false)) return true;

        IWakeWordService? wakeWord;
        // The accessor may hand back a service that is already disposed during shutdown; that
        // counts as no refresh.
        try { wakeWord = _wakeWordAccessor?.Invoke(); }
        catch (ObjectDisposedException) { return false; }
        // Only an open wake-word stream is worth pausing; any other blocker means giving up for
        // now.
        if (wakeWord is null || !wakeWord.IsStreamOpen) return false;

        _logger.LogInformation(
            "Device refresh blocked by the wake-word stream — pausing it so PortAudio can re-enumerate");
        try
        {
            return await wakeWord.TryRunWithCaptureClosedAsync(TryRefreshDeviceCache)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The wake word could not be restored after the refresh; stop it so
            // the schedule can retry it.
            _logger.LogWarning(ex,
                "Device refresh failed to restore the wake word — stopping it so the schedule can retry");
            // Swallowed so a stop failure does not hide the original refresh failure that was just
            // logged.
            try { await wakeWord.StopAsync().ConfigureAwait(false); } catch { /* best effort */ }
            return false;
        }
    }

    public Task<IReadOnlyList<AudioDevice>> GetInputDevicesAsync()
    {
        if (_disposed) return Task.FromResult<IReadOnlyList<AudioDevice>>(Array.Empty<AudioDevice>());

        // Short-TTL cache: callers request the device list on every
        // recording/preview start. Re-enumerating PortAudio each time is
        // wasteful while the device graph is stable; device-change events
        // invalidate via OnDevicesChanged above.
        if (TryGetCachedDevices(out var cached))
            return Task.FromResult(cached);

        // A cache miss enumerates on the thread pool because the scan blocks on the PortAudio
        // lock.
        return Task.Run(() => EnumerateInputDevices());
    }

    private IReadOnlyList<AudioDevice> EnumerateInputDevices()
    {
        var devices = new List<AudioDevice>();
        var emptyByAccident = false;

        // A scan that raced a device-change/wake invalidation is still returned
        // to its caller, but never cached (see SetCachedDevices).
        var generation = CurrentCacheGeneration;

        try
        {
            lock (PaLock)
            {
                if (_deviceListDirty)
                {
                    if (ForceReinitializeUnsafe())
                        _deviceListDirty = false;
                    // else: a stream is active — re-enumerating would reset the
                    // underlying device and end the recording.
                }
                else
                {
                    EnsureInitializedUnsafe();
                }

                // Read before the loop, under the same lock, so the default index matches this
                // device count.
                var defaultInput = PortAudio.DefaultInputDevice;
                var count = PortAudio.DeviceCount;

                _logger.LogDebug("PortAudio found {Count} device(s), default input index: {Default}", count, defaultInput);

                // Collect the surviving inputs, then collapse per-host-API
                // duplicates into one entry per physical device.
                var seen = new List<(int Index, DeviceInfo Info)>();
                for (var i = 0; i < count; i++)
                {
                    if (!AudioDeviceNaming.TryGetDeviceInfo(i, out var info))
                        continue;
                    _logger.LogTrace("Device [{Index}]: '{Name}' (inCh={InCh}, outCh={OutCh}, rate={Rate}Hz)",
                        i, info.name, info.maxInputChannels, info.maxOutputChannels, info.defaultSampleRate);

                    // Output-only devices, excluded host APIs and pseudo devices are dropped
                    // before grouping.
                    if (info.maxInputChannels <= 0) continue;
                    if (AudioDeviceNaming.IsExcludedInputHostApi(info.hostApi)) continue;
                    if (AudioDeviceNaming.IsPseudoInputDevice(info.name)) continue;

                    seen.Add((i, info));
                }
                var groups = AudioDeviceNaming.GroupInputDevices(seen
                    .Select(d => (d.Index, d.Info.name, AudioDeviceNaming.HostApiPreferenceRank(d.Info.hostApi)))
                    .ToList());

                // The canonical name of PortAudio's default input — used to tag
                // the matching group as the default.
                string? defaultName = null;
                // Bounds-checked because the default index is negative when there is no default
                // input.
                if (defaultInput >= 0 && defaultInput < count
                    && AudioDeviceNaming.TryGetDeviceInfo(defaultInput, out var defaultInfo))
                {
                    // The map is built from the surviving inputs only, so a default that was
                    // filtered out leaves defaultName null and no entry is tagged.
                    AudioDeviceNaming.BuildCanonicalNameMap(seen.Select(d => d.Info.name))
                        .TryGetValue(defaultInfo.name, out defaultName);
                }

                foreach (var group in groups)
                {
                    var isDefault = defaultName is not null
                        && string.Equals(group.DisplayName, defaultName, StringComparison.Ordinal);
                    // One selectable entry per physical device — the display
                    // name is itself the identifier.
                    devices.Add(new AudioDevice(group.DisplayName, group.DisplayName, isDefault));
                }

                _logger.LogDebug("Returning {Count} input device(s)", devices.Count);

                // An enumeration that yields zero inputs is often a transient
                // PortAudio state. Mark the list dirty so the next enumeration
                // reinitializes PortAudio, and schedule re-enumeration.
                if (devices.Count == 0)
                {
                    _deviceListDirty = true;
                    // Recovery is scheduled after the lock is released, so the background loop
                    // never starts while this thread still holds the PortAudio lock.
                    emptyByAccident = true;
                }

                // Diagnostic: when the call resulted in zero inputs despite the system
                // having devices, dump every device and why it was (or wasn't) included.
                if (devices.Count == 0 && count > 0 && DateTime.UtcNow - _lastFilterDumpUtc >= FilterDumpInterval)
                {
                    _lastFilterDumpUtc = DateTime.UtcNow;
                    _logger.LogInformation("No input devices passed the filter despite {Count} raw PortAudio device(s) — dumping for diagnosis:", count);
                    for (var i = 0; i < count; i++)
                    {
                        if (!AudioDeviceNaming.TryGetDeviceInfo(i, out var info))
                        {
                            _logger.LogInformation("  [{Index}] <Pa_GetDeviceInfo failed>", i);
                            continue;
                        }
                        var verdict = info.maxInputChannels <= 0
                            ? "no-input-channels"
                            : AudioDeviceNaming.IsExcludedInputHostApi(info.hostApi) ? "excluded-host-api(WDM-KS)"
                            : AudioDeviceNaming.IsPseudoInputDevice(info.name) ? "pseudo/mapper"
                            : "INCLUDED(should-not-be-empty)";
                        _logger.LogInformation("  [{Index}] '{Name}' inCh={InCh} outCh={OutCh} hostApi#{HostApi} → {Reason}",
                            i, info.name, info.maxInputChannels, info.maxOutputChannels, info.hostApi, verdict);
                    }
                }
            }
            // Runs even for an empty list, so an empty result is cached for the TTL unless a newer
            // invalidation vetoes it.
            SetCachedDevices(devices, generation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate audio devices via PortAudio. Ensure the native PortAudio library is installed.");

            // Return a fallback default device so the UI still shows something
            if (devices.Count == 0)
                devices.Add(new AudioDevice("default", "Default Microphone", true));
        }

        if (emptyByAccident)
            ScheduleDegradedRecovery();

        return devices;
    }

    /// <summary>
    /// Re-enumerates in the background until inputs reappear after an empty
    /// result (see the emptyByAccident note in EnumerateInputDevices).
    /// </summary>
    private void ScheduleDegradedRecovery()
    {
        // The cooldown damps EMPTY enumerations only — a genuine device
        // change or wake resets it (OnDevicesChanged), so recovery is back
        // to full strength when a later real change lands.
        if (DateTime.UtcNow - _recoveryExhaustedUtc < RecoveryCooldown) return;
        if (Interlocked.CompareExchange(ref _recoveryInFlight, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var delay in RecoveryDelays)
                {
                    // Delays of 5, 10, 20, 30, 60 and 120 seconds add up to about four minutes
                    // before giving up.
                    await Task.Delay(delay).ConfigureAwait(false);
                    if (_disposed) return;
                    await ForceRefreshDeviceCacheAsync().ConfigureAwait(false);
                    if (_disposed) return;

                    var devices = await GetInputDevicesAsync().ConfigureAwait(false);
                    if (devices.Count > 0)
                    {
                        _logger.LogInformation(
                            "Audio device list recovered after re-enumeration: {Names}",
                            string.Join(", ", devices.Select(d => d.Name)));
                        // The first non-empty list ends the loop without setting the cooldown.
                        return;
                    }
                }

                _recoveryExhaustedUtc = DateTime.UtcNow;
                _logger.LogWarning(
                    "Audio device list still empty after {Count} re-enumeration attempts — giving up until the next device change, wake, or manual refresh",
                    RecoveryDelays.Length);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Audio device recovery loop failed");
            }
            finally
            {
                // Runs on every exit path, including disposal, so a later empty scan can start a
                // new loop.
                Interlocked.Exchange(ref _recoveryInFlight, 0);
            }
        });
    }

    public Task<AudioDevice?> GetDefaultInputDeviceAsync()
    {
        if (_disposed) return Task.FromResult<AudioDevice?>(null);
        try
        {
            lock (PaLock)
            {
                // The return value is ignored: when a stream blocks the reinitialize, the default
                // is read from the current PortAudio state.
                ForceReinitializeUnsafe();
                var defaultInput = PortAudio.DefaultInputDevice;
                if (defaultInput >= 0 && AudioDeviceNaming.TryGetDeviceInfo(defaultInput, out var info))
                    return Task.FromResult<AudioDevice?>(new AudioDevice(defaultInput.ToString(), info.name, true));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get default audio device via PortAudio");
        }

        return Task.FromResult<AudioDevice?>(null);
    }

    private void EnsureInitializedUnsafe()
    {
        try
        {
            // PortAudio.DeviceCount throws if PortAudio is not initialized.
            if (PortAudio.DeviceCount >= 0)
                return; // already initialized
        }
        catch { /* not initialized — proceed */ }
        PortAudio.Initialize();
    }

    private bool ForceReinitializeUnsafe()
    {
        // Skip the tear-down while any audio activity is happening: a capture
        // driver is capturing or starting, or an external or other PortAudio
        // stream is open. Re-initializing PortAudio while any stream is live
        // would reset the underlying device and kill the recording / wake-word.
        if ((_captureDriver?.IsCapturing ?? false) ||
            (_captureDriver?.IsStarting ?? false) ||
            (_isExternalStreamOpen?.Invoke() ?? false) ||
            PortAudioInterop.HasOpenStreams)
        {
            _logger.LogDebug("ForceReinitialize skipped — audio capture, wake-word, or sound-effect/playback stream is active; using cached device list");
            // Initialize only when the library is not yet initialized, so it is usable without
            // adding a reference per call.
            try { EnsureInitializedUnsafe(); } catch { /* already initialized */ }
            return false;
        }

        // Drain the PortAudio reference count to zero with a hard cap.
        var drained = 0;
        // Each Terminate drops one reference; the cap of 20 bounds the loop, and the first
        // exception ends it.
        for (var i = 0; i < 20; i++)
        {
            try
            {
                PortAudio.Terminate();
                drained++;
            }
            catch
            {
                break;
            }
        }
        if (drained > 1)
            _logger.LogDebug("ForceReinitialize: drained {Count} PA references", drained);

        // Only initialize once at the end to avoid over-initializing.
        PortAudio.Initialize();
        return true;
    }
}
