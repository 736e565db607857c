using System.Threading;
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.Transcription;

/// <summary>
/// Input must be 16 kHz mono PCM-16; output aims to stay within maxBytes for upload limits.
/// </summary>
public interface IMediaCompressor
{
    /// <summary>
    /// Compresses PCM-16 audio for upload and returns the temporary file path.
    /// The caller is responsible for deleting the temporary file when done.
    /// </summary>
    Task<string> CompressPcmForUploadAsync(byte[] pcm16kMono, int sampleRate, long maxBytes, CancellationToken cancellationToken = default);
}
