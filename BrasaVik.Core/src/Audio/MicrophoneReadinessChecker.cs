using BrasaVik.Abstractions.Audio;
using BrasaVik.Core.Events;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Turns the capture pipeline's microphone-health probe into something a user or an integrator can
/// act on.
/// </summary>
/// <remarks>
/// <para><see cref="IMicrophoneStateService.Probe"/> and
/// <see cref="IMicrophoneStateService.TryRestore"/> detect and repair an unusable input. This
/// checker logs non-healthy probes and publishes a <see cref="MicrophoneUnusableEvent"/> so the
/// application can react.</para>
/// <para>De-duplicated per <c>(device, condition)</c>: a session that keeps retrying against a
/// still-muted input produces a warning and an event on the first occurrence and one debug line
/// thereafter, not a page of identical notices. The warned set is cleared when the condition
/// clears, so a mute is reported again if the user re-mutes the device.</para>
/// </remarks>
public sealed class MicrophoneReadinessChecker
{
    private readonly ILogger<MicrophoneReadinessChecker> _logger;
    private readonly IEventAggregator? _eventAggregator;
    private readonly IMicrophoneStateService? _stateService;
    private readonly object _gate = new();
    /// <summary>
    /// Device names are matched case-insensitively across all three maps.
    /// </summary>
    private readonly Dictionary<string, MicrophoneAvailability> _warned =
        new(StringComparer.OrdinalIgnoreCase);

    // --- Silent-CaptureUnusable inference ---
    // The most recent preflight availability per device. RecordSilentSession only infers an
    // Unusable verdict for a device whose LATEST preflight read FixApplied — the input had to be
    // repaired before the session, and then ran silent anyway.
    private readonly Dictionary<string, MicrophoneAvailability> _lastPreflight =
        new(StringComparer.OrdinalIgnoreCase);
    // Consecutive silent sessions per device, cleared the instant voice energy
    // shows up. Two strikes before we commit to "unusable" — one silent session is plausibly a
    // quiet room or a hand near the mic.
    private readonly Dictionary<string, int> _silentStrikes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Routes the probe through <see cref="IMicrophoneStateService"/>.
    /// <paramref name="eventAggregator"/> and <paramref name="stateService"/> are optional; without
    /// a state service every check is a no-op.
    /// </summary>
    public MicrophoneReadinessChecker(
        ILogger<MicrophoneReadinessChecker> logger,
        IEventAggregator? eventAggregator = null,
        IMicrophoneStateService? stateService = null)
    {
        _logger = logger;
        _eventAggregator = eventAggregator;
        _stateService = stateService;
    }

    /// <summary>
    /// Probes <paramref name="deviceName"/>, the device the pipeline is about to record from, and
    /// reports it when it is not healthy. Never throws.
    /// </summary>
    public void CheckBeforeCapture(string deviceName, AudioInputUnavailableSource source)
    {
        // With no state service, nothing is probed, logged or published.
        if (_stateService is null) return;

        try
        {
            var state = _stateService.Probe(deviceName);

            bool firstTime;
            lock (_gate)
            {
                // Baseline the device's OS-reported state for the silence inference, whatever it is.
                _lastPreflight[deviceName] = state.Availability;

                // FixApplied leaves the warning and the strike count in place, since the device
                // needed repair.
                if (state.Availability is MicrophoneAvailability.Ok or MicrophoneAvailability.FixApplied)
                {
                    // Condition cleared — a Healthy preflight forgets this device's warning so a
                    // future mute is reported again, and resets the silent-strike streak.
                    if (state.Availability == MicrophoneAvailability.Ok)
                    {
                        _warned.Remove(deviceName);
                        _silentStrikes.Remove(deviceName);
                    }
                    return;
                }

                // A device is warned again when its condition changes, for example from muted to
                // another unusable state.
                firstTime = !_warned.TryGetValue(deviceName, out var prev) || prev != state.Availability;
                if (firstTime) _warned[deviceName] = state.Availability;
            }

            if (!firstTime)
            {
                _logger.LogDebug(
                    "Microphone '{Device}' still {Condition} — already warned, suppressing",
                    deviceName, state.Availability);
                return;
            }

            _logger.LogWarning(
                "Microphone '{Device}' is {Condition} (volume={Volume:F2}, canAutoFix={CanAutoFix}, source={Source})",
                deviceName, state.Availability, state.Volume, state.CanAutoFix, source);

            // The event is published outside the lock so subscribers cannot block other callers.
            _eventAggregator?.Publish(new MicrophoneUnusableEvent(
                state.Availability,
                deviceName,
                source,
                state.CanAutoFix));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Microphone readiness probe failed for '{Device}'", deviceName);
        }
    }

    /// <summary>
    /// Attempts the unmute / full-volume restore for <paramref name="deviceName"/> and forgets its
    /// warning when the restore succeeds. Never throws.
    /// </summary>
    public bool TryRestore(string deviceName)
    {
        if (_stateService is null) return false;
        try
        {
            var isMic = _stateService.TryRestore(deviceName);
            if (isMic)
            {
                // Only the warning is forgotten; strikes and the preflight baseline stay.
                lock (_gate) _warned.Remove(deviceName);
            }
            return isMic;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Microphone restore failed for '{Device}'", deviceName);
            return false;
        }
    }

    /// <summary>
    /// Feeds the silent-CaptureUnusable inference: records whether a session saw any voice-range
    /// energy, crediting a strike against devices whose latest preflight read FixApplied. A device
    /// accumulating two consecutive strikes is concluded unusable — the case where the OS could
    /// not report the mic muted but it went silent anyway.
    /// </summary>
    /// <remarks>
    /// A device never preflight-checked this run is never inferred unusable at all. Clearing the
    /// strikes requires the device to <b>speak</b> (<see cref="RecordSpeechDetected"/>).
    /// </remarks>
    public void RecordSilentSession(string deviceName, float rmsEnergy)
    {
        try
        {
            int strikes;
            lock (_gate)
            {
                // Only penalize a mic whose preflight needed a fix; else keep the direct verdict.
                if (!_lastPreflight.TryGetValue(deviceName, out var last)
                    || last != MicrophoneAvailability.FixApplied)
                    return;

                // An RMS energy of 0.005 or more counts as voice and resets the streak; the
                // threshold applies only to this inference.
                if (rmsEnergy >= 0.005f)
                {
                    _silentStrikes.Remove(deviceName);              // it spoke — not (yet) unusable
                    return;
                }

                strikes = _silentStrikes.TryGetValue(deviceName, out var prev) ? prev + 1 : 1;
                _silentStrikes[deviceName] = strikes;
                // The first silent session only records a strike; the second consecutive one
                // reaches the verdict.
                if (strikes < 2) return;

                // Already announced this device as unusable — don't re-warn / re-publish on every
                // subsequent silent session.
                if (_warned.TryGetValue(deviceName, out var was)
                    && was == MicrophoneAvailability.CaptureUnusable)
                    return;
                _warned[deviceName] = MicrophoneAvailability.CaptureUnusable;
            }

            _logger.LogWarning(
                "Microphone '{Device}' inferred unusable after {Strikes} silent sessions (rms={Rms:F5}); " +
                "OS could not report mute state", deviceName, strikes, rmsEnergy);

            _eventAggregator?.Publish(new MicrophoneUnusableEvent(
                MicrophoneAvailability.CaptureUnusable,
                deviceName,
                AudioInputUnavailableSource.Dictation,
                CanAutoFix: false));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Microphone silence inference failed for '{Device}'", deviceName);
        }
    }

    /// <summary>
    /// A session against this device produced voice-range speech: clear any silent-strike
    /// streak and un-infer the device, so a mic that merely starts QUIET (rather than dead)
    /// stops being reported unusable.
    /// </summary>
    /// <remarks>
    /// The device's last preflight reading is deliberately LEFT intact.
    /// </remarks>
    public void RecordSpeechDetected(string deviceName)
    {
        lock (_gate)
        {
            // The preflight baseline is kept, so later silent sessions can still count strikes
            // against this device.
            _silentStrikes.Remove(deviceName);
            // Forget a CaptureUnusable warning so a later failure is reported again; other
            // warned conditions stay until their own path clears them.
            if (_warned.TryGetValue(deviceName, out var was)
                && was == MicrophoneAvailability.CaptureUnusable)
                _warned.Remove(deviceName);
        }
    }

    /// <summary>
    /// Drops the warn-once memory for <paramref name="deviceName"/>, its silent-strike
    /// accumulation and its preflight baseline, so the device is evaluated from scratch.
    /// </summary>
    public void ResetForDevice(string deviceName)
    {
        lock (_gate)
        {
            _warned.Remove(deviceName);
            _silentStrikes.Remove(deviceName);
            _lastPreflight.Remove(deviceName);
        }
    }
}
