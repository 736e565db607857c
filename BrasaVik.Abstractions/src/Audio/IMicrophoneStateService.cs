namespace BrasaVik.Abstractions.Audio;

public interface IMicrophoneStateService
{
    /// <summary>
    /// Probe reports a state; TryRestore reports through its bool whether the restore succeeded.
    /// </summary>
    MicrophoneState Probe(string deviceName);
    bool TryRestore(string deviceName);
}
