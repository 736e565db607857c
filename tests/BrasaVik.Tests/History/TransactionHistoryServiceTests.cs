using BrasaVik.Abstractions.History;
using BrasaVik.Core.History;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.History;

public sealed class TransactionHistoryServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own database file and sees
    /// no rows from other tests.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"brasavik-history-{Guid.NewGuid():N}.db");
    private readonly TransactionHistoryService _history;

    public TransactionHistoryServiceTests()
    {
        _history = new TransactionHistoryService(NullLogger<TransactionHistoryService>.Instance, null, null, new SqliteHistoryRepository(_db));
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, so the pools are cleared first; otherwise
        // the deletes below can fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The WAL and shared-memory side files go too. File.Delete does not throw when a file is
        // absent.
        foreach (var f in new[] { _db, _db + "-wal", _db + "-shm" }) File.Delete(f);
    }

    private static TransactionRecord Record(string text, int minutesAgo, TransactionStatus status = TransactionStatus.Completed) => new()
    {
        FinalContent = text,
        RawTranscription = text,
        TimestampUtc = DateTime.UtcNow.AddMinutes(-minutesAgo),
        Metadata = new TransactionMetadata { Status = status, ActiveAppName = "Editor" }
    };

    [Fact]
    public async Task Pages_newest_first_and_counts_all()
    {
        // Record i is i minutes old, so newest-first order is note 0 to note 4. Skipping 2 and
        // taking 2 gives note 2 and note 3.
        for (int i = 0; i < 5; i++) await _history.SaveAsync(Record($"note {i}", minutesAgo: i));

        var page2 = await _history.GetRecentAsync(limit: 2, skip: 2);

        Assert.Equal(new[] { "note 2", "note 3" }, page2.Select(r => r.FinalContent));
        Assert.Equal(5, await _history.GetTotalCountAsync());
        Assert.Equal("Editor", page2[0].Metadata.ActiveAppName);
    }

    [Fact]
    public async Task Search_matches_text_and_treats_wildcards_literally()
    {
        await _history.SaveAsync(Record("ship the release at noon", 1));
        await _history.SaveAsync(Record("100% done", 2));
        await _history.SaveAsync(Record("lunch plans", 3));

        Assert.Equal("ship the release at noon", Assert.Single(await _history.SearchAsync("RELEASE")).FinalContent);
        // "0%" matches only the literal percent sign here; as a LIKE wildcard it would also match
        // text containing a bare 0.
        Assert.Equal("100% done", Assert.Single(await _history.SearchAsync("0%")).FinalContent);
        // As a wildcard, "_" would match every record; an empty result shows it is taken
        // literally.
        Assert.Empty(await _history.SearchAsync("_"));
    }

    [Fact]
    public async Task Demotes_only_uploads_orphaned_before_the_cutoff()
    {
        var orphan = Record("", 10, TransactionStatus.Uploading);
        var live = Record("", 0, TransactionStatus.Uploading);
        await _history.SaveAsync(orphan);
        await _history.SaveAsync(live);
        await _history.SaveAsync(Record("done", 20));

        // With a cutoff of 60 seconds ago, only the 10-minute-old upload is older. The completed
        // record is not Uploading, so it is never counted.
        int demoted = await _history.DemoteOrphanedUploadsAsync(DateTime.UtcNow.AddSeconds(-60));

        Assert.Equal(1, demoted);
        Assert.Equal(orphan.Id, Assert.Single(await _history.GetByStatusAsync(TransactionStatus.FailedUpload)).Id);
        Assert.Equal(live.Id, Assert.Single(await _history.GetByStatusAsync(TransactionStatus.Uploading)).Id);
    }

    [Fact]
    public async Task Saving_the_same_id_completes_the_pending_record_and_retention_prunes_old_ones()
    {
        var pending = Record("", 0, TransactionStatus.Uploading);
        await _history.SaveAsync(pending);
        await _history.SaveAsync(Record("old", minutesAgo: 3 * 24 * 60));
        pending.FinalContent = "final";
        pending.Status = TransactionStatus.Completed;

        // Retention is set just before the second save, so that save prunes the three-day-old
        // record. The single result also shows the repeated Id updated the row instead of adding
        // one.
        _history.RetentionDays = 1;
        await _history.SaveAsync(pending);

        var all = await _history.GetRecentAsync(10);
        Assert.Equal("final", Assert.Single(all).FinalContent);
        Assert.Equal(TransactionStatus.Completed, all[0].Status);
    }
}
