/*
 * Gathers audio diagnostics for the selected input device id, which may be null.
 */
using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.Core.Audio;

public interface IAudioDiagnosticsProvider
{
    AudioDiagnostics Collect(string? selectedDeviceId);
}
