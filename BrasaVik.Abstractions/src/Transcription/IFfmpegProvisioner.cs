/*
 * Declares a synchronous FFmpeg install check and a download descriptor, plus a cancellable
 * install that can report download progress.
 */
namespace BrasaVik.Abstractions.Transcription;

public interface IFfmpegProvisioner
{
    bool IsInstalled();
    FfmpegDownloadDescriptor GetDownloadDescriptor();
    Task EnsureInstalledAsync(IProgress<FfmpegDownloadProgress>? progress = null, CancellationToken ct = default);
}
