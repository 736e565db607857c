using BrasaVik.Abstractions.WakeWord;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>Remembers which default templates were seeded, in the seeded_templates table.</summary>
public sealed class SqliteSeededTemplateRegistry : ISeededTemplateRegistry
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteSeededTemplateRegistry> _logger;

    /// <summary>
    /// The directory is created up front so the first connection can create the database file.
    /// </summary>
    public SqliteSeededTemplateRegistry(string dataDirectory, ILogger<SqliteSeededTemplateRegistry> logger)
    {
        Directory.CreateDirectory(dataDirectory);
        _connectionString = $"Data Source={Path.Combine(dataDirectory, "brasavik.db")}";
        _logger = logger;
    }

    /// <summary>
    /// Every call opens its own connection, which the caller disposes. Creating the table on each
    /// open lets any method run first on a fresh database.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS seeded_templates (template_id TEXT PRIMARY KEY, seeded_at TEXT NOT NULL);";
        await cmd.ExecuteNonQueryAsync(ct);
        return connection;
    }

    public async Task<IReadOnlySet<string>> GetSeededIdsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT template_id FROM seeded_templates;";
        // Ordinal comparison: template ids are case-sensitive.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) ids.Add(reader.GetString(0));
        return ids;
    }

    public async Task MarkSeededAsync(string templateId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // template_id is the primary key. Marking an id again keeps its first seeded_at.
        cmd.CommandText = "INSERT OR IGNORE INTO seeded_templates (template_id, seeded_at) VALUES (@id, @at);";
        cmd.Parameters.AddWithValue("@id", templateId);
        // Stored as round-trip ISO 8601 text in UTC.
        cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        _logger.LogDebug("Template {Id} marked as seeded", templateId);
    }
}
