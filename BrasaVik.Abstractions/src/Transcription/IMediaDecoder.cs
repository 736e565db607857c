/*
 * Declares probing a file for a MediaProbeResult and decoding it whole into one byte array. Both
 * calls can be cancelled, and SupportedExtensions lists the accepted extensions.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.Transcription;

public interface IMediaDecoder
{
    IReadOnlyList<string> SupportedExtensions { get; }
    Task<MediaProbeResult> ProbeAsync(string filePath, CancellationToken cancellationToken = default);
    Task<byte[]> DecodeToPcm16kMonoAsync(string filePath, CancellationToken cancellationToken = default);
}
