/*
 * Turns one collected diagnostic report into a list of string-keyed hints by running a fixed
 * series of independent checks over its audio, app-state, crash and dictation-test sections. Each
 * check adds at most one hint, in the order the checks appear, so the list has no duplicates and
 * is empty when nothing matches. Dictation-test checks run only when the report carries a test
 * result, and the cold-model hint can appear only together with the slow-readiness hint.
 */
using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Deterministic on-device hints computed from collected diagnostics — attached to the report
/// as <c>hints</c>. Pure and side-effect free.
/// </summary>
public static class DiagnosticHeuristics
{
    /// <summary>
    /// Hint codes stored in each DiagnosticHint, so changing a value changes the code in the sent
    /// report.
    /// </summary>
    public const string PortAudioLockContention = "portaudio_lock_contention";
    public const string SelectedDeviceMissing = "selected_device_missing";
    public const string PaOpenStreamFailure = "pa_open_stream_failure";
    public const string DuplicateDeviceHostApi = "duplicate_device_host_api";
    public const string NativeCrashDetected = "native_crash_detected";
    public const string ReadinessSlow = "readiness_slow";
    public const string ReadinessSlowColdModel = "readiness_slow_cold_model";
    public const string MicOpenSlow = "mic_open_slow";
    public const string WakeWordStreamOpenFailed = "wake_word_stream_open_failed";
    public const string WakeWordNotDetected = "wake_word_not_detected";
    public const string DictationTestInterrupted = "dictation_test_interrupted";

    /// <summary>
    /// Thresholds in milliseconds, compared strictly: exactly 1500 ms to listening or 800 ms to
    /// open the mic raises no hint.
    /// </summary>
    private const double ReadinessSlowMs = 1500;
    private const double MicOpenSlowMs = 800;

    public static IReadOnlyList<DiagnosticHint> Compute(DiagnosticReportPayload payload)
    {
        var hints = new List<DiagnosticHint>();
        var audio = payload.Audio;

        // PortAudio global-lock contention observed at the moment of failure.
        if (audio.PortAudio.LockContention.Count > 0)
            hints.Add(new DiagnosticHint(PortAudioLockContention));

        // Selected endpoint not found at enumeration — likely a disconnected/missing mic.
        if (!audio.SelectedDeviceFoundInEnumeration)
            hints.Add(new DiagnosticHint(SelectedDeviceMissing));

        // A recorded PortAudio error or any recent log line mentioning an open failure
        // (case-insensitive) raises this hint, and both together still add only one.
        if (audio.PortAudio.LastError is not null
            || payload.AppState.RecentLogs.Any(l => l.Contains("Pa_OpenStream", StringComparison.OrdinalIgnoreCase)
                || l.Contains("PortAudio open failed", StringComparison.OrdinalIgnoreCase)))
            hints.Add(new DiagnosticHint(PaOpenStreamFailure));

        // An endpoint listed under several host APIs is more likely to hit the shared lock.
        if (audio.Devices
            .Where(d => !string.IsNullOrEmpty(d.Name))
            .GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Any(g => g.Select(d => d.HostApi).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2))
            hints.Add(new DiagnosticHint(DuplicateDeviceHostApi));

        if (payload.CrashEvents.Count > 0)
            hints.Add(new DiagnosticHint(NativeCrashDetected));

        if (payload.DictationTest is { } dicTest)
        {
            var m = dicTest.Metrics;
            // The relational pattern fails on null, so a missing measurement never counts as slow.
            if (m.TriggerToListeningMs is > ReadinessSlowMs)
            {
                hints.Add(new DiagnosticHint(ReadinessSlow));
                // The cold model is blamed only when its load took more than half of the readiness
                // time. For example, a 1000 ms load within 1800 ms passes because 1000 > 900,
                // while an 800 ms load does not.
                if (m.AsrModelLoadWasCold == true
                    && m.AsrModelLoadMs is { } asrLoad && m.TriggerToListeningMs is { } t
                    && asrLoad > 0.5 * t)
                    hints.Add(new DiagnosticHint(ReadinessSlowColdModel));
            }

            if (m.MicOpenMs is > MicOpenSlowMs)
                hints.Add(new DiagnosticHint(MicOpenSlow));

            // Step names and statuses are compared with exact, case-sensitive equality.
            if (dicTest.Steps.Any(s => s.Step == "wake_word_engine" && s.Status == "failed"))
                hints.Add(new DiagnosticHint(WakeWordStreamOpenFailed));

            if (dicTest.Steps.Any(s => s.Step == "live_wake_word" && s.Status == "timed_out"))
                hints.Add(new DiagnosticHint(WakeWordNotDetected));

            // Rebuild in DiagnosticJournalRecovery sets this outcome, so every recovered journal
            // that is sent carries this hint.
            if (dicTest.Outcome == "interrupted_crash")
                hints.Add(new DiagnosticHint(DictationTestInterrupted));
        }

        return hints;
    }
}
