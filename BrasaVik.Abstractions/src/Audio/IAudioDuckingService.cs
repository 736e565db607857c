namespace BrasaVik.Abstractions.Audio;

public interface IAudioDuckingService
{
    /// <summary>
    /// Duck and Unduck are a pair; when no factor is given, 0.3 is used.
    /// </summary>
    void Duck(float factor = 0.3f);
    void Unduck();
}
