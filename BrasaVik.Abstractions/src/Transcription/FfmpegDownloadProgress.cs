/*
 * Records describing an ffmpeg download: a progress report and its descriptive details.
 */
namespace BrasaVik.Abstractions.Transcription;

public readonly record struct FfmpegDownloadProgress(double Fraction, string Phase);

public sealed record FfmpegDownloadDescriptor(string DisplaySize, string License, string SourceName);
