using BrasaVik.Abstractions.Pipeline;

namespace BrasaVik.Abstractions.History;

/// <summary>
/// Stored dictation history: fed by the pipeline's TransactionCompleted, paged by the UI, and
/// updated by the upload retry.
/// </summary>
public interface ITransactionHistoryService
{
    int? RetentionDays { get; set; }
    event Action? RecordSaved;
    event Action? HistoryCleared;
    void SubscribeTo(IPipelineOrchestrator pipeline);
    Task SaveAsync(TransactionRecord record);
    Task<IReadOnlyList<TransactionRecord>> GetRecentAsync(int limit, int skip = 0);
    Task<int> GetTotalCountAsync();
    Task<IReadOnlyList<TransactionRecord>> SearchAsync(string text, int limit = 50);
    Task<IReadOnlyList<TransactionRecord>> GetByStatusAsync(TransactionStatus status);
    Task UpdateAsync(TransactionRecord record);
    Task UpdateStatusAsync(TransactionRecord record);
    Task DeleteAsync(Guid id);
    Task ClearAllAsync();
    /// <summary>
    /// Uploading records last touched before the cutoff (left by a crash) become FailedUpload.
    /// </summary>
    Task<int> DemoteOrphanedUploadsAsync(DateTime cutoffUtc);
}

/// <summary>
/// Read access to the newest stored dictation.
/// </summary>
public interface IHistoryRepository
{
    Task<TransactionRecord?> GetLatestAsync(CancellationToken cancellationToken = default);
}
