using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Pipeline;

namespace BrasaVik.Abstractions.Statistics;

/// <summary>
/// Usage statistics from dictation transactions.
/// </summary>
public interface IUsageStatisticsService
{
    Task RecordTransactionAsync(TransactionRecord record);
    Task<UsageStatsSummary> GetSummaryAsync(DateTime fromUtc, DateTime toUtc);
    Task<int> GetCurrentStreakAsync();
    /// <summary>
    /// Backfills statistics from existing records.
    /// </summary>
    Task BackfillAsync();

    /// <summary>
    /// Subscribes to the orchestrator's <see cref="IPipelineOrchestrator.TransactionCompleted"/>
    /// event so usage is recorded automatically for every dictation. Not idempotent: calling it
    /// twice with the same pipeline will double-record, so the composition root is responsible
    /// for calling exactly once per process.
    /// </summary>
    void SubscribeTo(IPipelineOrchestrator pipeline);
}
