using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Sync;
using BrasaVik.Core.Workspaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Sync;

public class OutboxTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brasavik-outbox-").FullName;
    private string ConnectionString => $"Data Source={Path.Combine(_dir, "brasavik.db")};Pooling=False";

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task A_workspace_edit_queues_one_pending_change_and_raises_the_signal()
    {
        // Short debounce so the test does not wait long for the signal.
        using var signal = new LocalChangeSignal(TimeSpan.FromMilliseconds(20));
        var raised = new TaskCompletionSource();
        signal.Changed += (_, _) => raised.TrySetResult();
        var repository = new SqliteWorkspaceRepository(ConnectionString, signal);
        using var service = new WorkspaceService(repository, new WorkspaceContentExtractor(), NullLogger<WorkspaceService>.Instance);
        var workspace = new Workspace { Name = "Legal" };

        await service.CreateWorkspaceAsync(workspace);
        workspace.Name = "Legal team";
        await service.UpdateWorkspaceAsync(workspace);

        // Creating and then updating the same workspace leaves a single pending upsert, not two
        // rows.
        var change = Assert.Single(await repository.GetPendingChangesAsync());
        Assert.Equal(("workspace", workspace.Id.ToString(), "upsert"), (change.EntityType, change.EntityId, change.ChangeType));
        await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task A_delete_purges_queued_rows_and_a_later_upsert_keeps_the_delete()
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // No repository creates the table here, so the schema is set up on the raw connection.
        await PendingChangeOutbox.EnsureSchemaAsync(connection);

        async Task Enqueue(string changeType)
        {
            // Enqueue joins the caller's transaction. The row exists only once the transaction
            // commits.
            await using var tx = connection.BeginTransaction();
            await PendingChangeOutbox.EnqueueAsync(connection, tx, PendingChangeOutbox.CommandMappingContentType, "open mail", changeType, "{}", NullLocalChangeSignal.Instance);
            tx.Commit();
        }

        await Enqueue(PendingChangeOutbox.ChangeTypeUpsert);
        await Enqueue(PendingChangeOutbox.ChangeTypeUpsert);
        await Enqueue(PendingChangeOutbox.ChangeTypeDelete);
        // Upsert, upsert, delete, upsert leaves "delete,upsert". The delete purges earlier queued
        // rows, and the later upsert is queued after it without removing it.
        await Enqueue(PendingChangeOutbox.ChangeTypeUpsert);

        await using var cmd = connection.CreateCommand();
        // Rows enqueued in the same instant can share created_at, so rowid breaks the tie in
        // insertion order.
        cmd.CommandText = "SELECT group_concat(change_type, ',') FROM (SELECT change_type FROM pending_changes ORDER BY created_at, rowid);";
        Assert.Equal("delete,upsert", await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task A_burst_of_raises_fires_the_signal_once()
    {
        using var signal = new LocalChangeSignal(TimeSpan.FromMilliseconds(100));
        var count = 0;
        var fired = new TaskCompletionSource();
        signal.Changed += (_, _) => { Interlocked.Increment(ref count); fired.TrySetResult(); };

        // Five raises inside the 100 ms window must coalesce into one Changed.
        for (var i = 0; i < 5; i++) signal.Raise();
        await fired.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Waits three times the window after the first firing to catch any late second one.
        await Task.Delay(300);

        Assert.Equal(1, count);
    }
}
