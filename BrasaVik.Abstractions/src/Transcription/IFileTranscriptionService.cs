/*
 * Transcribes a media file, given by path, into a FileTranscriptionResult, with optional options,
 * progress reported as a double, and cancellation. SupportedExtensions lists the file extensions
 * that callers may pass in.
 */
using System.Threading;
using System.Threading.Tasks;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Abstractions.Transcription;

public interface IFileTranscriptionService
{
    Task<FileTranscriptionResult> TranscribeFileAsync(
        string filePath,
        FileTranscriptionOptions? options = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same call with a model Guid override added; the remaining optional parameters keep the same
    /// order and defaults.
    /// </summary>
    Task<FileTranscriptionResult> TranscribeFileAsync(
        string filePath,
        Guid overrideModelId,
        FileTranscriptionOptions? options = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    IReadOnlyList<string> SupportedExtensions { get; }
}
