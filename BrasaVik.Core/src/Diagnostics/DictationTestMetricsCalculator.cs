using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Latency figures from a diagnostic timeline, using the mark names the pipeline, the runner and the
/// session emit. A figure whose marks are missing stays null.
/// </summary>
public static class DictationTestMetricsCalculator
{
    public static DictationTestMetrics Compute(IReadOnlyList<TimelineEvent> timeline)
    {
        // First finds the earliest event with that name at or after the given time. With no time
        // given, any occurrence counts.
        double? First(string name, double after = double.MinValue) =>
            timeline.FirstOrDefault(e => e.Name == name && e.TMs >= after)?.TMs;
        // A span is null when either end is missing or the ends are out of order. For example, 120
        // to 450 gives 330.
        double? Span(double? from, double? to) => from is { } f && to is { } t && t >= f ? t - f : null;

        var trigger = First("trigger_received");
        // Only a listening state at or after the trigger counts, so a state left over from earlier
        // is ignored.
        var listening = trigger is { } tr ? First("state_listening", tr) : null;
        var loadStart = timeline.FirstOrDefault(e => e.Name == "asr_model_load_start");
        var speechEnd = First("pipeline_stop");
        var injected = First("inject_done");
        // When there is no inject_done mark, the end falls back to pipeline_done.
        var end = injected ?? First("pipeline_done");
        var wakeStep = First("live_wakeword_step_start");
        // A detection counts only if it comes after the live wake-word step started.
        var detected = wakeStep is { } ws ? First("wakeword_detected", ws) : null;

        return new DictationTestMetrics
        {
            TriggerToOverlayMs = Span(trigger, First("overlay_show_requested")),
            TriggerToListeningMs = Span(trigger, listening),
            MicOpenMs = Span(First("mic_open_start"), First("mic_open_done")),
            AsrModelLoadMs = Span(loadStart?.TMs, First("asr_model_load_done")),
            AsrModelLoadWasCold = loadStart is null ? null : loadStart.Detail == "cold",
            SpeechEndToInjectedMs = Span(speechEnd, injected),
            EndToEndMs = Span(trigger, end),
            WakeWordDetectLatencyMs = Span(wakeStep, detected),
            WakeToListeningMs = detected is { } d ? Span(d, First("state_listening", d)) : null,
        };
    }
}
