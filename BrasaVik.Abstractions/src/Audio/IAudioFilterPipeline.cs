namespace BrasaVik.Abstractions.Audio;

public interface IAudioFilterPipeline : IDisposable
{
    /// <summary>
    /// The capture driver calls this with 16000 on every stream open, and calls Reset on stop.
    /// </summary>
    void Initialize(int sampleRate);
    void ProcessInPlace(float[] samples, int count);
    void Reset();
}
