/*
 * Saves a transaction's PCM audio bytes; the returned string may be null.
 */
namespace BrasaVik.Core.Audio;

public interface IAudioRecordingSaver
{
    string? Save(Guid transactionId, byte[] pcmAudio);
}
