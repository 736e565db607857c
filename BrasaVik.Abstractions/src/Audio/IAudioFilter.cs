namespace BrasaVik.Abstractions.Audio;

public interface IAudioFilter
{
    string Name { get; }
    bool IsEnabled { get; set; }
    void Initialize(int sampleRate);
    /// <summary>
    /// Only the first count samples are valid, and the array may be longer than count.
    /// </summary>
    void ProcessInPlace(float[] samples, int count);
    void Reset();
}
