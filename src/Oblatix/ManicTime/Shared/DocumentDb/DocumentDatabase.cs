/*
 * Stores objects as Newtonsoft JSON text in one SQLite table, Documents, keyed by collection name
 * and id, with the UTC time of the last save beside each row. Every public call goes through
 * CreateCommandAsync, which first makes sure the table exists and then opens a new connection for
 * that one command. ExecuteAsync and QueryAsync dispose the command, its connection and any reader
 * when they finish. NextIdAsync keeps the last id handed out for each collection in memory, under
 * a semaphore; it seeds that value once from the database.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// JSON documents in SQLite at "&lt;DataDir&gt;/documents.db", one table keyed by collection and id.
/// </summary>
public class DocumentDatabase
{
    /// <summary>
    /// Built once from the DataDir of the snapshot taken at construction.
    /// </summary>
    private readonly string _connectionString;
    private readonly SemaphoreSlim _idLock = new(1, 1);
    private readonly Dictionary<string, int> _lastIds = new();
    /// <summary>
    /// Set only after CREATE TABLE succeeds, so a failed attempt is retried on the next call.
    /// Concurrent first calls may each run the statement, which IF NOT EXISTS tolerates.
    /// </summary>
    private bool _created;

    public DocumentDatabase(GlobalAppSettings appSettings)
    {
        var dataDir = appSettings.GetSnapshot().DataDir();
        Directory.CreateDirectory(dataDir);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, "documents.db") }.ToString();
    }

    public async Task<T?> GetAsync<T>(string collectionName, string id, CancellationToken cancellationToken) where T : class
    {
        var json = await QueryAsync("SELECT Json FROM Documents WHERE Collection = $collection AND Id = $id",
            r => r.GetString(0), cancellationToken, ("$collection", collectionName), ("$id", id)).ConfigureAwait(false);
        // The primary key allows at most one row, and a missing id gives null rather than an
        // exception.
        return json.Length == 0 ? null : JsonConvert.DeserializeObject<T>(json[0]);
    }

    public async Task<T[]> GetAllAsync<T>(string collectionName, CancellationToken cancellationToken)
    {
        // An update through ON CONFLICT keeps the row's rowid, so updated documents keep their
        // place in the order.
        var json = await QueryAsync("SELECT Json FROM Documents WHERE Collection = $collection ORDER BY rowid",
            r => r.GetString(0), cancellationToken, ("$collection", collectionName)).ConfigureAwait(false);
        return json.Select(j => JsonConvert.DeserializeObject<T>(j)!).ToArray();
    }

    /// <summary>
    /// SaveAsync stores the time as round-trip "O" text. AssumeUniversal with AdjustToUniversal
    /// parses it back as a DateTime of kind Utc.
    /// </summary>
    public Task<DocumentMetadata[]> GetMetadataAsync(string collectionName, DocumentQuery query, CancellationToken cancellationToken) =>
        QueryAsync("SELECT Id, UpdatedUtcTime FROM Documents WHERE Collection = $collection",
            r => new DocumentMetadata(r.GetString(0), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)),
            cancellationToken, ("$collection", collectionName));

    /// <summary>
    /// Upsert: a new collection and id pair is inserted, and an existing one has its JSON and time
    /// replaced with the clock at the time of the call.
    /// </summary>
    public Task SaveAsync<T>(string collectionName, string id, T document, CancellationToken cancellationToken) =>
        ExecuteAsync("INSERT INTO Documents (Collection, Id, Json, UpdatedUtcTime) VALUES ($collection, $id, $json, $updated) " +
                     "ON CONFLICT (Collection, Id) DO UPDATE SET Json = excluded.Json, UpdatedUtcTime = excluded.UpdatedUtcTime",
            cancellationToken, ("$collection", collectionName), ("$id", id), ("$json", JsonConvert.SerializeObject(document)),
            ("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));

    public Task DeleteAsync(string collectionName, string id, CancellationToken cancellationToken) =>
        ExecuteAsync("DELETE FROM Documents WHERE Collection = $collection AND Id = $id", cancellationToken,
            ("$collection", collectionName), ("$id", id));

    public Task DeleteAllAsync(string collectionName, CancellationToken cancellationToken) =>
        ExecuteAsync("DELETE FROM Documents WHERE Collection = $collection", cancellationToken, ("$collection", collectionName));

    /// <summary>
    /// Gives the next free integer id of a collection; ids are never handed out twice by one instance.
    /// </summary>
    public async Task<int> NextIdAsync(string collectionName, CancellationToken cancellationToken)
    {
        await _idLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Example: ids "3", "10" and "x" cast to 3, 10 and 0, so MAX is 10 and the first call
            // returns 11. An empty collection gives 0 through IFNULL, and the first id is 1.
            if (!_lastIds.TryGetValue(collectionName, out var lastId))
            {
                var max = await QueryAsync("SELECT IFNULL(MAX(CAST(Id AS INTEGER)), 0) FROM Documents WHERE Collection = $collection",
                    r => r.GetInt32(0), cancellationToken, ("$collection", collectionName)).ConfigureAwait(false);
                lastId = max[0];
            }

            // Later calls use this cached value and do not read the database again.
            _lastIds[collectionName] = ++lastId;
            return lastId;
        }
        finally
        {
            _idLock.Release();
        }
    }

    public async Task EnsureCreatedAsync(CancellationToken cancellationToken)
    {
        if (_created)
            return;
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS Documents (Collection TEXT NOT NULL, Id TEXT NOT NULL, Json TEXT NOT NULL, " +
                              "UpdatedUtcTime TEXT NOT NULL, PRIMARY KEY (Collection, Id))";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        _created = true;
    }

    private async Task<SqliteCommand> CreateCommandAsync(string sql, CancellationToken cancellationToken, (string Name, object Value)[] parameters)
    {
        await EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var command = await CreateCommandAsync(sql, cancellationToken, parameters).ConfigureAwait(false);
        // Disposing the command leaves its connection open, so the connection is disposed here as
        // well.
        await using var connection = command.Connection;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<TResult[]> QueryAsync<TResult>(string sql, Func<SqliteDataReader, TResult> read, CancellationToken cancellationToken,
        params (string Name, object Value)[] parameters)
    {
        await using var command = await CreateCommandAsync(sql, cancellationToken, parameters).ConfigureAwait(false);
        await using var connection = command.Connection;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<TResult>();
        // All rows are read into memory before the connection closes, because the reader cannot
        // outlive the connection.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            results.Add(read(reader));
        return results.ToArray();
    }
}

public class DocumentQuery
{
    public static DocumentQuery All { get; } = new();
}

public record DocumentMetadata(string Id, DateTime UpdatedUtcTime);
