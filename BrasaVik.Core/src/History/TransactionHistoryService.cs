using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.Pipeline;
using BrasaVik.Core.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.History;

/// <summary>
/// Persists each completed dictation (upsert by Id, so a pending upload record is completed in
/// place), prunes records and their audio past the retention, and pages the list for the UI.
/// </summary>
public sealed class TransactionHistoryService : ITransactionHistoryService
{
    private readonly ILogger<TransactionHistoryService> _logger;
    private readonly AudioRecordingSaver? _recordingSaver;
    private readonly SqliteHistoryRepository _repository;

    public int? RetentionDays { get; set; }
    public event Action? RecordSaved;
    public event Action? HistoryCleared;

    public TransactionHistoryService(ILogger<TransactionHistoryService> logger, AudioRecordingSaver? recordingSaver, int? retentionDays,
        SqliteHistoryRepository? repository = null)
    {
        _logger = logger;
        _recordingSaver = recordingSaver;
        RetentionDays = retentionDays;
        _repository = repository ?? new SqliteHistoryRepository();
    }

    public void SubscribeTo(IPipelineOrchestrator pipeline) => pipeline.TransactionCompleted += OnTransactionCompleted;

    /// <summary>
    /// This is an async void event handler, so every exception must be caught here; none can reach
    /// the raiser.
    /// </summary>
    private async void OnTransactionCompleted(object? sender, TransactionCompletedEventArgs e)
    {
        try
        {
            await SaveAsync(e.Record);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save transaction {Id} to history", e.Record.Id);
        }
    }

    public async Task SaveAsync(TransactionRecord record)
    {
        await _repository.UpsertAsync(record);
        // Retention is applied on every save, not on a timer, so nothing is pruned while no
        // dictation completes.
        await PruneAsync();
        RecordSaved?.Invoke();
    }

    /// <summary>
    /// A null or non-positive retention keeps everything.
    /// </summary>
    private async Task PruneAsync()
    {
        // This matches null, zero and negative values.
        if (RetentionDays is not > 0)
        {
            return;
        }
        // With a retention of 30, every record older than now minus 30 days is deleted together
        // with its audio.
        foreach (var old in await _repository.GetOlderThanAsync(DateTime.UtcNow.AddDays(-RetentionDays!.Value)))
        {
            await DeleteRecordAsync(old);
        }
    }

    public Task<IReadOnlyList<TransactionRecord>> GetRecentAsync(int limit, int skip = 0) => _repository.GetRecentAsync(limit, skip);
    public Task<int> GetTotalCountAsync() => _repository.GetCountAsync();
    public Task<IReadOnlyList<TransactionRecord>> SearchAsync(string text, int limit = 50) => _repository.SearchAsync(text, limit);
    public Task<IReadOnlyList<TransactionRecord>> GetByStatusAsync(TransactionStatus status) => _repository.GetByStatusAsync(status);
    /// <summary>
    /// Unlike UpdateStatusAsync, this raises no RecordSaved.
    /// </summary>
    public Task UpdateAsync(TransactionRecord record) => _repository.UpsertAsync(record);

    public async Task UpdateStatusAsync(TransactionRecord record)
    {
        await _repository.UpsertAsync(record);
        RecordSaved?.Invoke();
    }

    public async Task DeleteAsync(Guid id)
    {
        var record = await _repository.GetAsync(id);
        if (record != null)
        {
            await DeleteRecordAsync(record);
        }
    }

    private async Task DeleteRecordAsync(TransactionRecord record)
    {
        // The row goes first. Audio is deleted only when a path is set and a saver was supplied.
        await _repository.DeleteAsync(record.Id);
        if (!string.IsNullOrEmpty(record.Metadata.AudioFilePath))
        {
            _recordingSaver?.Delete(record.Metadata.AudioFilePath);
        }
    }

    public async Task ClearAllAsync()
    {
        // int.MaxValue loads every row at once so each record's audio file is deleted as well.
        foreach (var record in await _repository.GetRecentAsync(int.MaxValue, 0))
        {
            await DeleteRecordAsync(record);
        }
        HistoryCleared?.Invoke();
    }

    public async Task<int> DemoteOrphanedUploadsAsync(DateTime cutoffUtc)
    {
        int demoted = 0;
        foreach (var record in await _repository.GetByStatusAsync(TransactionStatus.Uploading))
        {
            // The last attempt time is used, falling back to creation time. Anything at or after
            // the cutoff is left as uploading.
            if ((record.Metadata.LastAttemptAt ?? record.TimestampUtc) >= cutoffUtc)
            {
                continue;
            }
            record.Status = TransactionStatus.FailedUpload;
            // ??= keeps an error code that is already recorded.
            record.Metadata.LastErrorCode ??= "client_network";
            await _repository.UpsertAsync(record);
            demoted++;
        }
        return demoted;
    }
}
