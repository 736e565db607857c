using System.Threading;
using System.Threading.Tasks;
using BrasaVik.Abstractions.Transcription;

namespace BrasaVik.Abstractions.Transcription;

/// <summary>
/// Audio in any other format or rate must be converted first, as IMediaDecoder does.
/// </summary>
public interface ITimestampedAsrService
{
    /// <summary>
    /// Transcribes PCM-16 audio at 16kHz mono and returns time-stamped segments.
    /// </summary>
    /// <param name="pcmAudio">PCM-16 audio data at 16kHz mono.</param>
    /// <param name="prompt">Optional initial prompt to guide transcription.</param>
    /// <param name="language">Optional language code (e.g. "en", "es").</param>
    Task<IReadOnlyList<TimedTranscriptSegment>> TranscribeTimedAsync(ReadOnlyMemory<byte> pcmAudio, string? prompt = null, string? language = null, CancellationToken cancellationToken = default);
}
