namespace BrasaVik.Abstractions.History;

/// <summary>
/// Where a dictation transaction stands; the upload states belong to cloud transcription retries.
/// </summary>
public enum TransactionStatus
{
    Completed,
    Transcribing,
    PendingUpload,
    Uploading,
    FailedUpload
}
