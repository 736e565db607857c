/*
 * Collects state records for wake word, capture, device change, device reset, VAD and
 * DeepFilterNet; each property starts as a new instance, so a default-constructed record has no
 * null members.
 */
namespace BrasaVik.Abstractions.Diagnostics;

public sealed record ServiceStates
{
    public WakeWordStateInfo WakeWord { get; init; } = new();

    public CaptureStateInfo Capture { get; init; } = new();

    public DeviceChangeInfo DeviceChange { get; init; } = new();

    public DeviceResetInfo DeviceReset { get; init; } = new();

    public VadStateInfo Vad { get; init; } = new();

    public DeepFilterInfo DeepFilterNet { get; init; } = new();
}
