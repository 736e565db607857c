/*
 * Consumes PCM byte spans through seed and live calls, plus an end call.
 */
namespace BrasaVik.Abstractions.Pipeline;

public interface IPipelineAudioReceiver
{
    void SeedAudio(ReadOnlySpan<byte> pcm);
    void ReceiveAudio(ReadOnlySpan<byte> pcm);
    void EndSubscription();
}
