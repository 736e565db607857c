using System.Net;
using System.Collections.Generic;
using Concentus;
using Concentus.Oggfile;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Retries uploads that failed at the network layer. Decodes the original
/// Ogg/Opus recording to 16 kHz mono PCM, resubmits through
/// <see cref="IAsrService"/>, and updates status on success.
///
/// When the service is a CloudAsrService, the record's transactionId is
/// stamped onto it before TranscribeAsync.
/// </summary>
internal sealed class UploadRetryService : IUploadRetryService
{
    private const int SampleRate = 16000;
    private const int Channels = 1;

    private readonly ITransactionHistoryService _history;
    private readonly IAsrServiceFactory _asrFactory;
    private readonly IStoragePathResolver _storageResolver;
    private readonly ILogger<UploadRetryService> _logger;

    public UploadRetryService(
        ITransactionHistoryService history,
        IAsrServiceFactory asrFactory,
        IStoragePathResolver storageResolver,
        ILogger<UploadRetryService> logger)
    {
        _history = history;
        _asrFactory = asrFactory;
        _storageResolver = storageResolver;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only when a FailedUpload record was transcribed and saved as Completed; every
    /// other path returns false.
    /// </summary>
    public async Task<bool> RetryAsync(TransactionRecord record, CancellationToken cancellationToken = default)
    {
        if (record.Status != TransactionStatus.FailedUpload)
        {
            _logger.LogWarning("RetryAsync invoked on record {Id} with status {Status}; only FailedUpload is retry-eligible",
                record.Id, record.Status);
            return false;
        }

        // The stored path is relative and resolved through the storage resolver, which may return
        // null.
        var audioRelative = record.Metadata.AudioFilePath;
        var fullPath = _storageResolver.ResolveRecordingPath(audioRelative);
        if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
        {
            _logger.LogWarning("Cannot retry {Id}: audio file missing at {Path}",
                record.Id, fullPath ?? "(null)");
            return false;
        }

        // Mark as retrying so the UI can show a spinner and so we don't
        // double-fire if the user spam-clicks Retry.
        record.Metadata.Status = TransactionStatus.Transcribing;
        record.Metadata.LastAttemptAt = DateTime.UtcNow;
        record.Metadata.AttemptCount += 1;
        await _history.UpdateStatusAsync(record);

        try
        {
            var pcm = DecodeOggOpusToPcm16(fullPath);

            var service = await _asrFactory.GetServiceAsync();

            // Reuse the original transactionId so the server can de-dupe.
            // Cast lets us call the public TransactionId property without
            // changing IAsrService's interface (other impls wouldn't care).
            if (service is CloudAsrService cloud)
            {
                // Records without a stored TransactionId fall back to the record Id in lowercase
                // hyphenated form.
                cloud.TransactionId = record.Metadata.TransactionId ?? record.Id.ToString("D").ToLowerInvariant();
            }

            // Context, language and hotwords are not kept on the record, so the retry sends audio
            // only.
            var result = await service.TranscribeAsync(
                pcmAudio: pcm,
                prompt: null,
                language: null,
                keywords: null,
                cancellationToken: cancellationToken);

            // Both raw and final text are overwritten with the new transcript, replacing any
            // earlier content.
            record.RawTranscription = result.Text;
            record.FinalContent = result.Text;
            record.Metadata.Status = TransactionStatus.Completed;
            record.Metadata.LastErrorCode = null;
            record.Metadata.LastErrorMessage = null;
            await _history.UpdateStatusAsync(record);

            _logger.LogInformation("Retry succeeded for {Id} ({Chars} chars, transactionId={TxId})",
                record.Id, result.Text.Length, record.Metadata.TransactionId);
            return true;
        }
        catch (Exception ex)
        {
            // Reset to FailedUpload so the user can try again later.
            record.Metadata.Status = TransactionStatus.FailedUpload;
            // Only a gateway timeout maps to upload_timeout; cancellations and all other errors,
            // decode failures included, become client_network.
            record.Metadata.LastErrorCode = ex switch
            {
                HttpRequestException { StatusCode: HttpStatusCode.GatewayTimeout } => "upload_timeout",
                TaskCanceledException => "client_network",
                _ => "client_network",
            };
            record.Metadata.LastErrorMessage = ex.Message;
            // LastAttemptAt is refreshed on failure as well; AttemptCount was already incremented
            // before the try.
            record.Metadata.LastAttemptAt = DateTime.UtcNow;
            await _history.UpdateStatusAsync(record);

            _logger.LogWarning(ex, "Retry failed for {Id}", record.Id);
            return false;
        }
    }

    /// <summary>
    /// The decoder runs at 16 kHz mono, so output is 32,000 bytes per second of audio.
    /// </summary>
    private static byte[] DecodeOggOpusToPcm16(string oggPath)
    {
        using var fileStream = File.OpenRead(oggPath);
        using var decoder = OpusCodecFactory.CreateDecoder(SampleRate, Channels, null);
        var oggStream = new OpusOggReadStream(decoder, fileStream);

        // Initial capacity of 960,000 samples holds one minute at 16 kHz without regrowing.
        var samples = new List<short>(960000);
        while (oggStream.HasNextPacket)
        {
            var packet = oggStream.DecodeNextPacket();
            // Empty or null packets are skipped so they add no samples.
            if (packet != null && packet.Length != 0)
            {
                samples.AddRange(packet);
            }
        }

        // Little-endian 16-bit PCM.
        var bytes = new byte[samples.Count * 2];
        for (var i = 0; i < samples.Count; i++)
        {
            // Low byte first: the sample 0x1234 is written as 0x34 then 0x12.
            bytes[i * 2] = (byte)(samples[i] & 0xFF);
            bytes[i * 2 + 1] = (byte)((samples[i] >> 8) & 0xFF);
        }

        return bytes;
    }
}
