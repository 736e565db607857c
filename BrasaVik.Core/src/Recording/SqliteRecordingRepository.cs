using System.Globalization;
using System.Text.Json;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Sync;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Recording;

/// <summary>
/// Holds no open connection between calls; each method opens, uses and disposes its own, so an
/// instance carries only the path, the schema flag and the write lock.
/// </summary>
public sealed class SqliteRecordingRepository
{
    private readonly string _dbPath;
    private readonly ILogger<SqliteRecordingRepository> _logger;
    /// <summary>
    /// Set once the schema script has run, so later opens skip it. It is read without a lock, so
    /// two first calls racing may both run the script, which is harmless because every statement
    /// uses IF NOT EXISTS.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// One permit shared by every method that changes data, so at most one write from this instance
    /// runs at a time; the Get methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);

    /// <summary>
    /// Places the database as brasavik.db inside the resolver's app data directory and delegates to
    /// the path constructor.
    /// </summary>
    public SqliteRecordingRepository(IStoragePathResolver paths, ILogger<SqliteRecordingRepository> logger)
        : this(Path.Combine(paths.AppDataDirectory, "brasavik.db"), logger) { }

    public SqliteRecordingRepository(string dbPath, ILogger<SqliteRecordingRepository> logger)
    {
        _dbPath = dbPath;
        _logger = logger;
    }

    private string ConnectionString => $"Data Source={_dbPath}";

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose. The directory is created
    /// first because SQLite can create a missing file but not a missing folder; a bare file name
    /// gives an empty directory and the step is skipped.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(_dbPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await SqliteDatabasePragmas.ApplyAsync(conn).ConfigureAwait(false);
        if (!_initialized)
        {
            await EnsureSchemaAsync(conn, ct).ConfigureAwait(false);
        }
        return conn;
    }

    /// <summary>
    /// The tables have no foreign keys, so segment and speaker rows are not removed by the database
    /// when a session row goes and must be deleted by DeleteChildrenAsync. created_utc is ISO 8601
    /// text, so the ORDER BY and the cutoff comparison in PruneByAgeAsync compare strings, which
    /// follow time order only while all values share the same format and kind.
    /// </summary>
    private async Task EnsureSchemaAsync(SqliteConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS recording_sessions (
                id TEXT PRIMARY KEY,
                type TEXT NOT NULL,
                title TEXT NOT NULL,
                created_utc TEXT NOT NULL,
                duration_sec REAL NOT NULL,
                language TEXT,
                processing_mode TEXT NOT NULL,
                audio_file_path TEXT,
                source_file_path TEXT,
                status TEXT NOT NULL,
                error TEXT,
                speaker_count INTEGER NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_rec_created ON recording_sessions(created_utc DESC);
            CREATE INDEX IF NOT EXISTS idx_rec_type ON recording_sessions(type, created_utc DESC);
            CREATE TABLE IF NOT EXISTS transcript_segments (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                speaker_id INTEGER NOT NULL,
                speaker_label TEXT NOT NULL,
                start_ms REAL NOT NULL,
                end_ms REAL NOT NULL,
                text TEXT NOT NULL,
                confidence REAL,
                is_overlap INTEGER NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_seg_session ON transcript_segments(session_id, ordinal);
            CREATE TABLE IF NOT EXISTS speakers (
                session_id TEXT NOT NULL,
                speaker_id INTEGER NOT NULL,
                label TEXT NOT NULL,
                origin TEXT NOT NULL,
                PRIMARY KEY (session_id, speaker_id)
            );
            """;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // Set only after the script succeeds; if it throws, the flag stays false and the next open
        // tries again.
        _initialized = true;
    }

    /// <summary>
    /// Turns an enum member name into lower snake_case text for storage; a member named
    /// MeetingNotes would be stored as meeting_notes. ParseEnum reverses this.
    /// </summary>
    private static string Enum(object e) => JsonNamingPolicy.SnakeCaseLower.ConvertName(e.ToString()!);

    /// <summary>
    /// Writes a whole session as one transaction, replacing any earlier copy with the same id:
    /// parent row, then old children removed, then the given segments and speakers inserted. If any
    /// step throws before the commit, disposing the uncommitted transaction rolls it back, so a
    /// failed save leaves the previous copy intact.
    /// </summary>
    public async Task SaveSessionAsync(
        RecordingSession session,
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<Speaker> speakers,
        CancellationToken ct = default)
    {
        // Serialize writes on a self-owned semaphore: the repository otherwise has no fixed
        // connection or transaction scope, and INSERT OR REPLACE on the parent + delete/reinsert
        // on the children is the unit of atomicity here, so a racing save interleaves otherwise.
        await _writeSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = """
                    INSERT OR REPLACE INTO recording_sessions
                        (id, type, title, created_utc, duration_sec, language, processing_mode,
                         audio_file_path, source_file_path, status, error, speaker_count)
                    VALUES ($id,$type,$title,$created,$dur,$lang,$mode,$audio,$source,$status,$error,$spk);
                    """;
                cmd.Parameters.AddWithValue("$id", session.Id.ToString());
                cmd.Parameters.AddWithValue("$type", Enum(session.Type));
                cmd.Parameters.AddWithValue("$title", session.Title);
                cmd.Parameters.AddWithValue("$created", session.CreatedUtc.ToString("o"));
                cmd.Parameters.AddWithValue("$dur", session.DurationSec);
                cmd.Parameters.AddWithValue("$lang", (object?)session.Language ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$mode", Enum(session.ProcessingMode));
                cmd.Parameters.AddWithValue("$audio", (object?)session.AudioFilePath ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$source", (object?)session.SourceFilePath ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$status", Enum(session.Status));
                cmd.Parameters.AddWithValue("$error", (object?)session.Error ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$spk", session.SpeakerCount);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Old children are removed before reinserting so a shorter list on re-save leaves no
            // stale rows; saving two segments over an earlier five leaves exactly two.
            await DeleteChildrenAsync(conn, (SqliteTransaction)tx, session.Id, ct).ConfigureAwait(false);

            for (var i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = """
                    INSERT INTO transcript_segments
                        (session_id, ordinal, speaker_id, speaker_label, start_ms, end_ms, text, confidence, is_overlap)
                    VALUES ($sid,$ord,$spk,$label,$start,$end,$text,$conf,$ovl);
                    """;
                cmd.Parameters.AddWithValue("$sid", session.Id.ToString());
                // The ordinal is the list index, not a value from the segment, so segments [a, b,
                // c] get 0, 1, 2, and GetDetailAsync returns them in that order.
                cmd.Parameters.AddWithValue("$ord", i);
                cmd.Parameters.AddWithValue("$spk", seg.SpeakerId);
                cmd.Parameters.AddWithValue("$label", seg.SpeakerLabel);
                cmd.Parameters.AddWithValue("$start", seg.StartMs);
                cmd.Parameters.AddWithValue("$end", seg.EndMs);
                cmd.Parameters.AddWithValue("$text", seg.Text);
                cmd.Parameters.AddWithValue("$conf", (object?)seg.Confidence ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ovl", seg.IsOverlap ? 1 : 0);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // speakers has a composite key of session and speaker id, so if the list holds the
            // same speaker id twice, the later entry replaces the earlier one instead of failing.
            foreach (var sp in speakers)
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = """INSERT OR REPLACE INTO speakers (session_id, speaker_id, label, origin) VALUES ($sid,$spk,$label,$origin);""";
                cmd.Parameters.AddWithValue("$sid", session.Id.ToString());
                cmd.Parameters.AddWithValue("$spk", sp.SpeakerId);
                cmd.Parameters.AddWithValue("$label", sp.Label);
                cmd.Parameters.AddWithValue("$origin", Enum(sp.Origin));
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await ((SqliteTransaction)tx).CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    private static async Task DeleteChildrenAsync(SqliteConnection conn, SqliteTransaction tx, Guid id, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM transcript_segments WHERE session_id=$id; DELETE FROM speakers WHERE session_id=$id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes only the mutable columns; type, created_utc, processing_mode and source_file_path
    /// keep their stored values, and segments and speakers are untouched. An id with no row updates
    /// nothing and raises no error.
    /// </summary>
    public async Task UpdateSessionAsync(RecordingSession session, CancellationToken ct = default)
    {
        await _writeSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE recording_sessions SET title=$title, duration_sec=$dur, language=$lang,
                    audio_file_path=$audio, status=$status, error=$error, speaker_count=$spk WHERE id=$id;
                """;
            cmd.Parameters.AddWithValue("$id", session.Id.ToString());
            cmd.Parameters.AddWithValue("$title", session.Title);
            cmd.Parameters.AddWithValue("$dur", session.DurationSec);
            cmd.Parameters.AddWithValue("$lang", (object?)session.Language ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$audio", (object?)session.AudioFilePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$status", Enum(session.Status));
            cmd.Parameters.AddWithValue("$error", (object?)session.Error ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$spk", session.SpeakerCount);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Sets status and error together; passing a null error clears any stored message.
    /// </summary>
    public async Task UpdateStatusAsync(Guid sessionId, RecordingStatus status, string? error, CancellationToken ct = default)
    {
        await _writeSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE recording_sessions SET status=$status, error=$error WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", sessionId.ToString());
            cmd.Parameters.AddWithValue("$status", Enum(status));
            cmd.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// speaker_label is also copied onto each segment row, so both tables are updated in one
    /// command to keep the segment labels matching the speakers table. The command runs without an
    /// explicit transaction.
    /// </summary>
    public async Task UpdateSpeakerLabelAsync(Guid sessionId, int speakerId, string newLabel, CancellationToken ct = default)
    {
        await _writeSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE speakers SET label=$label WHERE session_id=$id AND speaker_id=$spk;
                UPDATE transcript_segments SET speaker_label=$label WHERE session_id=$id AND speaker_id=$spk;
                """;
            cmd.Parameters.AddWithValue("$id", sessionId.ToString());
            cmd.Parameters.AddWithValue("$spk", speakerId);
            cmd.Parameters.AddWithValue("$label", newLabel);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Removes a session and its children and returns its stored audio path so the caller can
    /// delete the file. The result is null when the session does not exist or had no audio path.
    /// </summary>
    public async Task<string?> DeleteAsync(Guid sessionId, CancellationToken ct = default)
    {
        await _writeSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);

            // The path is read before the transaction starts; the write lock is already held, so
            // no other write from this instance can change the row in between.
            string? path;
            await using (var pathCmd = conn.CreateCommand())
            {
                pathCmd.CommandText = "SELECT audio_file_path FROM recording_sessions WHERE id=$id;";
                pathCmd.Parameters.AddWithValue("$id", sessionId.ToString());
                path = await pathCmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
            }

            await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            await DeleteChildrenAsync(conn, (SqliteTransaction)tx, sessionId, ct).ConfigureAwait(false);

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;
            cmd.CommandText = "DELETE FROM recording_sessions WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", sessionId.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            await ((SqliteTransaction)tx).CommitAsync(ct).ConfigureAwait(false);
            return path;
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Pages newest-first by created_utc; with count 50 and offset 100 the query returns the 101st
    /// to 150th most recent sessions. Reads take no lock and may run alongside a write.
    /// </summary>
    public async Task<IReadOnlyList<RecordingSession>> GetRecentAsync(int count = 50, int offset = 0, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM recording_sessions ORDER BY created_utc DESC LIMIT $count OFFSET $offset;";
        cmd.Parameters.AddWithValue("$count", count);
        cmd.Parameters.AddWithValue("$offset", offset);
        return await ReadSessionsAsync(cmd, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Filters on the snake_case form of the type, the same text Enum wrote on save; the (type,
    /// created_utc DESC) index matches this filter and sort.
    /// </summary>
    public async Task<IReadOnlyList<RecordingSession>> GetByTypeAsync(RecordingType type, int count = 50, int offset = 0, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM recording_sessions WHERE type=$type ORDER BY created_utc DESC LIMIT $count OFFSET $offset;";
        cmd.Parameters.AddWithValue("$type", Enum(type));
        cmd.Parameters.AddWithValue("$count", count);
        cmd.Parameters.AddWithValue("$offset", offset);
        return await ReadSessionsAsync(cmd, ct).ConfigureAwait(false);
    }

    public async Task<int> GetTotalCountAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM recording_sessions;";
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // SQLite returns COUNT(*) as a 64-bit integer; Convert narrows it to int.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Runs three queries on one connection: the session row, its segments in ordinal order, then
    /// its speakers by id. Returns null as soon as the session row is missing, without querying the
    /// children.
    /// </summary>
    public async Task<RecordingSessionDetail?> GetDetailAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM recording_sessions WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", sessionId.ToString());
        var session = (await ReadSessionsAsync(cmd, ct).ConfigureAwait(false)).FirstOrDefault();
        if (session == null) return null;

        var segments = new List<TranscriptSegment>();
        await using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = "SELECT speaker_id, speaker_label, start_ms, end_ms, text, confidence, is_overlap FROM transcript_segments WHERE session_id=$id ORDER BY ordinal;";
        cmd2.Parameters.AddWithValue("$id", sessionId.ToString());
        await using var r = await cmd2.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Arguments are positional and follow the SELECT column order; confidence is stored as
            // REAL and narrowed to float, with NULL kept as null, and is_overlap maps 0 to false
            // and any other value to true.
            segments.Add(new TranscriptSegment(
                r.GetInt32(0), r.GetString(1), r.GetDouble(2), r.GetDouble(3), r.GetString(4),
                r.IsDBNull(5) ? null : (float)r.GetDouble(5), r.GetInt32(6) != 0));
        }

        var speakers = new List<Speaker>();
        await using var cmd3 = conn.CreateCommand();
        cmd3.CommandText = "SELECT speaker_id, label, origin FROM speakers WHERE session_id=$id ORDER BY speaker_id;";
        cmd3.Parameters.AddWithValue("$id", sessionId.ToString());
        await using var r2 = await cmd3.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r2.ReadAsync(ct).ConfigureAwait(false))
        {
            speakers.Add(new Speaker(r2.GetInt32(0), r2.GetString(1), ParseEnum<SpeakerOrigin>(r2.GetString(2))));
        }

        return new RecordingSessionDetail(session, segments, speakers);
    }

    /// <summary>
    /// Deletes every session whose created_utc text sorts before the cutoff in ISO 8601 form and
    /// returns the audio paths of the removed sessions for the caller to delete. Sessions without
    /// an audio path are removed but add nothing to the list.
    /// </summary>
    public async Task<IReadOnlyList<string>> PruneByAgeAsync(DateTime cutoffUtc, CancellationToken ct = default)
    {
        await _writeSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);

            var ids = new List<Guid>();
            var paths = new List<string>();

            // Ids and paths are collected and the reader is disposed by the end of this block
            // before the delete transaction starts, so no reader is open during the deletes.
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, audio_file_path FROM recording_sessions WHERE created_utc < $cutoff;";
                cmd.Parameters.AddWithValue("$cutoff", cutoffUtc.ToString("o"));
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    ids.Add(Guid.Parse(r.GetString(0)));
                    if (!r.IsDBNull(1)) paths.Add(r.GetString(1));
                }
            }

            // All deletes share one transaction, so the prune succeeds or rolls back as a whole;
            // with no matching rows an empty transaction commits and an empty list is returned.
            await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var id in ids)
            {
                await DeleteChildrenAsync(conn, (SqliteTransaction)tx, id, ct).ConfigureAwait(false);
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = "DELETE FROM recording_sessions WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", id.ToString());
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await ((SqliteTransaction)tx).CommitAsync(ct).ConfigureAwait(false);
            return paths;
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Columns are looked up by name with GetOrdinal, so the SELECT * column order does not matter.
    /// Callers pass a command over recording_sessions rows, and every non-null column must parse or
    /// the read throws.
    /// </summary>
    private static async Task<List<RecordingSession>> ReadSessionsAsync(SqliteCommand cmd, CancellationToken ct)
    {
        var list = new List<RecordingSession>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new RecordingSession
            {
                Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
                Type = ParseEnum<RecordingType>(r.GetString(r.GetOrdinal("type"))),
                Title = r.GetString(r.GetOrdinal("title")),
                CreatedUtc = DateTime.Parse(r.GetString(r.GetOrdinal("created_utc")), null, DateTimeStyles.RoundtripKind),
                DurationSec = r.GetDouble(r.GetOrdinal("duration_sec")),
                Language = r.IsDBNull(r.GetOrdinal("language")) ? null : r.GetString(r.GetOrdinal("language")),
                ProcessingMode = ParseEnum<TranscriptionMode>(r.GetString(r.GetOrdinal("processing_mode"))),
                AudioFilePath = r.IsDBNull(r.GetOrdinal("audio_file_path")) ? null : r.GetString(r.GetOrdinal("audio_file_path")),
                SourceFilePath = r.IsDBNull(r.GetOrdinal("source_file_path")) ? null : r.GetString(r.GetOrdinal("source_file_path")),
                Status = ParseEnum<RecordingStatus>(r.GetString(r.GetOrdinal("status"))),
                Error = r.IsDBNull(r.GetOrdinal("error")) ? null : r.GetString(r.GetOrdinal("error")),
                SpeakerCount = r.GetInt32(r.GetOrdinal("speaker_count")),
            });
        }
        return list;
    }

    /// <summary>
    /// Strips the underscores and matches case-insensitively, so meeting_notes becomes meetingnotes
    /// and parses to MeetingNotes. Text that matches no member makes Enum.Parse throw.
    /// </summary>
    private static T ParseEnum<T>(string snake) where T : struct, System.Enum =>
        System.Enum.Parse<T>(snake.Replace("_", ""), ignoreCase: true);
}
