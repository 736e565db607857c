/*
 * Record of a PortAudio error's code, host API type, message and timestamp text; its strings
 * default to empty.
 */
namespace BrasaVik.Abstractions.Diagnostics;

public sealed record PortAudioLastError
{
    public int Code { get; init; }

    public int HostApiType { get; init; }

    public string Message { get; init; } = string.Empty;

    public string TsUtc { get; init; } = string.Empty;
}
