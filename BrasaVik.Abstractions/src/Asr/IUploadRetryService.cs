using BrasaVik.Abstractions.History;

namespace BrasaVik.Abstractions.Asr;

/// <summary>
/// Sends a failed cloud upload again; true when it went through.
/// </summary>
public interface IUploadRetryService
{
    Task<bool> RetryAsync(TransactionRecord record, CancellationToken cancellationToken = default);
}
