/*
 * Declares void, parameterless sound cues for recording and command events, so callers get no
 * result back.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface ISoundEffectService
{
    void PlayStart();
    void PlayStartQuiet();
    void PlayStop();
    void PlayCancel();
    void PlayCommand();
    void PlayError();
}
