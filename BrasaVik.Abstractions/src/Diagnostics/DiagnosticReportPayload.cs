/*
 * Holds a snapshot of system, audio, app-state, crash and dictation-test diagnostics, and renders
 * it as a plain-text report through ToDisplayText. The report is built top to bottom in one
 * StringBuilder. It starts with a header and an optional hints line, then has fixed System, Audio
 * and App state sections. Crash events and Dictation test sections follow only when they have
 * data. Null optional values become placeholders such as "?", "unknown", "none" or "never", or
 * their fragment is dropped, so each line keeps its label-then-value shape.
 */
using System.Text;

namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>
/// Versioned payload carried in the diag.report response.
///
/// ToDisplayText is intentionally a readable summary, NOT a padded aligned
/// table: each line labels its own value inline (`label: value`, value last),
/// so the text reads cleanly when pasted raw into a terminal or chat.
/// </summary>
public sealed record DiagnosticReportPayload
{
    /// <summary>
    /// Wire-contract schema version.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;

    /// <summary>
    /// Printed verbatim with " UTC" appended after it, so the string itself should carry no zone
    /// suffix. With the empty default, the header reads "collected  UTC".
    /// </summary>
    public string CollectedAtUtc { get; init; } = string.Empty;

    /// <summary>
    /// Synthesized triage signals, presented as next-action suggestions.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DiagnosticHint> Hints { get; init; }
        = Array.Empty<DiagnosticHint>();

    /// <summary>
    /// ToDisplayText reads these three objects and their members without null checks, so it relies
    /// on them being non-null.
    /// </summary>
    public AudioDiagnostics Audio { get; init; } = new AudioDiagnostics();
    public SystemDiagnostics System { get; init; } = new SystemDiagnostics();
    public AppStateDiagnostics AppState { get; init; } = new AppStateDiagnostics();

    /// <summary>
    /// Recent app-crash post-mortems. Omitted from the display text when empty.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<CrashEventInfo> CrashEvents { get; init; }
        = Array.Empty<CrashEventInfo>();

    /// <summary>
    /// Last dictation-readiness self-test, or null when none was run.
    /// </summary>
    public DictationTestResult? DictationTest { get; init; }

    /// <summary>
    /// Renders the payload as a readable plain-text report.
    /// </summary>
    public string ToDisplayText()
    {
        // Layout contract: readable summary, NOT a padded aligned table.
        // "<label>: <value>", value last.
        var sb = new StringBuilder();

        sb.AppendLine(
            $"Diagnostic Report (schema v{SchemaVersion}) — collected {CollectedAtUtc} UTC");

        // The line is skipped entirely when there are no hints. Codes are joined with ", ", so
        // codes A and B print "Hints: A, B".
        if (Hints.Count > 0)
        {
            sb.AppendLine(
                $"Hints: {string.Join(", ", Hints.Select(h => h.Code))}");
        }

        // A blank line before each "== ... ==" heading separates the sections.
        sb.AppendLine();
        sb.AppendLine("== System ==");
        sb.AppendLine(
            $"OS: {System.OsName} {System.OsVersion} ({System.OsArch})");
        sb.AppendLine(
            $"CPU: {System.CpuModel ?? "unknown"} ({System.LogicalCores} cores)");
        // Available memory comes first, then total, for example "RAM: 3000 / 16000 MB available".
        sb.AppendLine(
            $"RAM: {System.AvailableRamMb} / {System.TotalRamMb} MB available");
        sb.AppendLine(
            $"GPU: {System.GpuName ?? "unknown"} ({System.GpuTotalMb} MB) — inference active: {System.GpuInferenceActive}");
        sb.AppendLine(
            $"App: {System.AppVersion} (build {System.BuildHash ?? "?"}, {System.DistributionChannel ?? "?"})");

        sb.AppendLine();
        sb.AppendLine("== Audio ==");
        sb.AppendLine(
            $"Selected input: {Audio.SelectedInputDeviceName ?? "none"} [{Audio.SelectedInputHostApi ?? "?"}] — found in enumeration: {Audio.SelectedDeviceFoundInEnumeration}");

        sb.AppendLine(
            $"PortAudio: {Audio.PortAudio.VersionText ?? "?"}");
        // The `is { } pe` pattern binds only a non-null error. The two-space indent marks it as a
        // sub-line of the PortAudio line.
        if (Audio.PortAudio.LastError is { } pe)
        {
            sb.AppendLine(
                $"  last error: code={pe.Code} hostApiType={pe.HostApiType} ({pe.Message ?? "?"}) @ {pe.TsUtc}");
        }
        // A null last timestamp prints as "never", so a zero count reads "0 (last never)".
        sb.AppendLine(
            $"  lock contention: {Audio.PortAudio.LockContention.Count} (last {Audio.PortAudio.LockContention.LastTsUtc ?? "never"})");

        // The count header is always written, even for zero devices. One indented line per device
        // follows in list order.
        sb.AppendLine($"Devices ({Audio.Devices.Count}):");
        foreach (var device in Audio.Devices)
        {
            sb.AppendLine(
                $"  [{device.Index}] {device.Name} [{device.HostApi}] in={device.InputChannels} out={device.OutputChannels} default={device.IsDefault}");
        }

        sb.AppendLine(
            $"Wake word: enabled={Audio.Services.WakeWord.Enabled} state={Audio.Services.WakeWord.State ?? "?"} model={Audio.Services.WakeWord.ModelStatus ?? "?"} streamOpen={Audio.Services.WakeWord.IsStreamOpen}");
        // The error value is interpolated directly, so its ToString output is what appears.
        if (Audio.Services.WakeWord.LastError is { } we)
        {
            sb.AppendLine($"  wake-word last error: {we}");
        }
        sb.AppendLine(
            $"Capture: capturing={Audio.Services.Capture.IsCapturing} starting={Audio.Services.Capture.IsStarting}");
        sb.AppendLine(
            $"VAD: calibrated={Audio.Services.Vad.IsCalibrated} modelLoaded={Audio.Services.Vad.IsModelLoaded} modelPresent={Audio.Services.Vad.ModelPresent}");
        sb.AppendLine(
            $"DeepFilterNet: modelPresent={Audio.Services.DeepFilterNet.ModelPresent}");

        sb.AppendLine();
        sb.AppendLine("== App state ==");
        sb.AppendLine(
            $"Features: wakeWord={AppState.Features.WakeWordEnabled} aiRefinement={AppState.Features.AiRefinementEnabled} noiseFilter={AppState.Features.NoiseFilterEnabled} cloudModel={AppState.Features.CloudModelName ?? "none"}");
        sb.AppendLine($"Workspaces: {AppState.WorkspaceCount}");
        sb.AppendLine(
            $"Permissions: mic={AppState.MicPermission} accessibility={AppState.AccessibilityPermission}");
        // The watchdog fragment is added only when WatchdogEvents is non-null. For example, 12
        // logs with null events print "Recent logs: 12 line(s)", and with 3 events ", watchdog
        // events: 3" is appended.
        sb.AppendLine(
            $"Recent logs: {AppState.RecentLogs.Count} line(s)" +
            (AppState.WatchdogEvents is null ? "" : $", watchdog events: {AppState.WatchdogEvents.Count}"));

        // Crash post-mortems are deliberately omitted when empty.
        if (CrashEvents.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"== Crash events ({CrashEvents.Count}) ==");
            foreach (var crash in CrashEvents)
            {
                // Each optional crash field is appended only when present. A module version is
                // prefixed with " v", so module a.dll with version 1.2 prints "module=a.dll v1.2".
                // Missing module and code values fall back to "?".
                sb.AppendLine(
                    $"  {crash.TimeUtc} [{crash.Source}] module={crash.FaultingModule ?? "?"}{(crash.FaultingModuleVersion is null ? "" : " v" + crash.FaultingModuleVersion)} code={crash.ExceptionCode ?? "?"}{(crash.ManagedExceptionType is null ? "" : " managed=" + crash.ManagedExceptionType)}{(crash.TerminationReason is null ? "" : " termination=" + crash.TerminationReason)}");
            }
        }

        // The whole dictation section is written only when a test result exists.
        if (DictationTest is { } dictationTest)
        {
            sb.AppendLine();
            sb.AppendLine("== Dictation test ==");
            sb.AppendLine(
                $"Outcome: {dictationTest.Outcome} — session {dictationTest.SessionId} started {dictationTest.StartedAtUtc}");

            foreach (var step in dictationTest.Steps)
            {
                // The skip reason, duration and error type are each omitted when null. F0 rounds
                // the duration to whole milliseconds, so 412.6 prints "413 ms".
                sb.AppendLine(
                    $"  step {step.Step}: {step.Status}{(step.SkipReason is null ? "" : " (" + step.SkipReason + ")")}{(step.DurationMs is { } ms ? $" {ms:F0} ms" : "")}{(step.ErrorType is null ? "" : " — " + step.ErrorType)}");
            }

            // Each metric line is written only when its value is present, in this fixed order, so
            // a partial run shows only the metrics it recorded.
            var m = dictationTest.Metrics;
            if (m.TriggerToListeningMs is { } triggerToListening)
            {
                sb.AppendLine(
                    $"  readiness (trigger→listening): {triggerToListening:F0} ms");
            }
            if (m.TriggerToOverlayMs is { } triggerToOverlay)
            {
                sb.AppendLine(
                    $"  trigger→overlay: {triggerToOverlay:F0} ms");
            }
            if (m.MicOpenMs is { } micOpen)
            {
                sb.AppendLine($"  mic open: {micOpen:F0} ms");
            }
            if (m.AsrModelLoadMs is { } asrLoad)
            {
                // The cold-load flag is shown only alongside a recorded load time.
                sb.AppendLine(
                    $"  ASR model load: {asrLoad:F0} ms (cold: {m.AsrModelLoadWasCold})");
            }
            if (m.EndToEndMs is { } endToEnd)
            {
                sb.AppendLine($"  end-to-end: {endToEnd:F0} ms");
            }
            if (m.WakeWordSpinUpMs is { } wwSpinUp)
            {
                sb.AppendLine($"  wake word spin-up: {wwSpinUp:F0} ms");
            }
            if (m.WakeWordDetectLatencyMs is { } wwDetect)
            {
                sb.AppendLine($"  wake word detect latency: {wwDetect:F0} ms");
            }
            if (m.WakeToListeningMs is { } handoff)
            {
                sb.AppendLine($"  wake→listening handoff: {handoff:F0} ms");
            }

            if (dictationTest.Accuracy is { } accuracy)
            {
                // P0 formats the rate as a whole percentage using the current culture, so 0.2
                // shows as 20 percent. The recognized text is shown in quotes.
                sb.AppendLine(
                    $"  accuracy: WER {accuracy.WordErrorRate:P0} (\"{accuracy.ActualTranscription}\")");
            }

            // This line is always written for a present test, even with zero events or logs. "
            // (truncated)" marks a cut-short verbose log.
            sb.AppendLine(
                $"  timeline events: {dictationTest.Timeline.Count}, verbose log lines: {dictationTest.VerboseLogs.Count}{(dictationTest.VerboseLogsTruncated ? " (truncated)" : "")}");
        }

        // Every line uses AppendLine, so the returned text ends with a newline.
        return sb.ToString();
    }
}
