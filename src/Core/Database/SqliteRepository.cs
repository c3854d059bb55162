/*
 * Keeps streams, relay configs and messages in one SQLite database through Dapper. The constructor
 * creates any missing tables. After that, each method opens its own connection from the stored
 * connection string, runs one statement or one transaction, and disposes it, so calls share no
 * connection. Rows map onto the model classes by matching column names to property names.
 */
using Dapper;
using LorvivioStreams.Core.Models;
using Microsoft.Data.Sqlite;

namespace LorvivioStreams.Core.Database;

/// <summary>
/// Streams, relay configs and messages in one SQLite database; creates its tables if they are missing.
/// </summary>
public class SqliteRepository : IStreamRepository, IRelayRepository
{
    private readonly string _connectionString;

    public SqliteRepository(string connectionString)
    {
        _connectionString = connectionString;
        // Runs when the instance is built, so a bad path fails at first resolve; IF NOT EXISTS
        // leaves the columns of an existing table unchanged.
        using var connection = Open();
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS Streams (
                StreamId TEXT PRIMARY KEY, DisplayName TEXT, OrderingRequired INTEGER NOT NULL,
                RetentionHours INTEGER NOT NULL, OtelEndpoint TEXT, OtelHeaders TEXT,
                ChannelCapacity INTEGER NOT NULL, BatchIntervalMs INTEGER NOT NULL, BatchMaxSize INTEGER NOT NULL,
                RelayWorkerCount INTEGER NOT NULL, CreatedAt INTEGER NOT NULL, Enabled INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS RelayConfigs (
                ConfigId INTEGER PRIMARY KEY AUTOINCREMENT, StreamId TEXT NOT NULL REFERENCES Streams(StreamId),
                EndpointUrl TEXT NOT NULL, HttpMethod TEXT NOT NULL, Headers TEXT, TimeoutMs INTEGER NOT NULL,
                RetryAttempts INTEGER NOT NULL, RetryBackoffMs INTEGER NOT NULL, Enabled INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS Messages (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, StreamId TEXT NOT NULL, ContentType TEXT NOT NULL,
                Payload BLOB NOT NULL, ReceivedAt INTEGER NOT NULL, OrderingRequired INTEGER NOT NULL,
                Processed INTEGER NOT NULL DEFAULT 0);
            """);
    }

    /// <summary>
    /// Returns an already opened connection that the caller must dispose.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public async Task CreateStreamAsync(StreamConfig stream)
    {
        await using var connection = Open();
        // A duplicate StreamId breaks the primary key and the insert throws.
        await connection.ExecuteAsync("""
            INSERT INTO Streams (StreamId, DisplayName, OrderingRequired, RetentionHours, OtelEndpoint, OtelHeaders,
                ChannelCapacity, BatchIntervalMs, BatchMaxSize, RelayWorkerCount, CreatedAt, Enabled)
            VALUES (@StreamId, @DisplayName, @OrderingRequired, @RetentionHours, @OtelEndpoint, @OtelHeaders,
                @ChannelCapacity, @BatchIntervalMs, @BatchMaxSize, @RelayWorkerCount, @CreatedAt, @Enabled)
            """, stream);
    }

    public async Task<IReadOnlyList<StreamConfig>> GetAllActiveStreamsAsync()
    {
        await using var connection = Open();
        // Only rows with Enabled = 1 are returned, so the stream manager doesn't start disabled
        // streams.
        return (await connection.QueryAsync<StreamConfig>(
            "SELECT * FROM Streams WHERE Enabled = 1 ORDER BY StreamId")).AsList();
    }

    public async Task<StreamConfig?> GetStreamAsync(string streamId)
    {
        await using var connection = Open();
        // Null when no row has this id.
        return await connection.QuerySingleOrDefaultAsync<StreamConfig>(
            "SELECT * FROM Streams WHERE StreamId = @streamId", new { streamId });
    }

    public async Task SetStreamEnabledAsync(string streamId, bool enabled)
    {
        await using var connection = Open();
        // An unknown id updates no row and raises no error.
        await connection.ExecuteAsync(
            "UPDATE Streams SET Enabled = @enabled WHERE StreamId = @streamId", new { streamId, enabled });
    }

    public async Task<int> DeleteExpiredMessagesAsync(string streamId, long cutoffMs)
    {
        await using var connection = Open();
        // Strict less-than keeps a message received exactly at the cutoff; the result is the
        // number of deleted rows.
        return await connection.ExecuteAsync(
            "DELETE FROM Messages WHERE StreamId = @streamId AND ReceivedAt < @cutoffMs", new { streamId, cutoffMs });
    }

    public async Task<StreamStats?> GetStreamStatsAsync(string streamId)
    {
        await using var connection = Open();
        // GROUP BY yields no row for a stream without messages, so the result is then null;
        // SUM(Processed = 0) counts the unprocessed rows.
        return await connection.QuerySingleOrDefaultAsync<StreamStats>("""
            SELECT StreamId, COUNT(*) AS MessageCount, SUM(Processed = 0) AS UnprocessedCount,
                MIN(ReceivedAt) AS OldestMessageAt, MAX(ReceivedAt) AS NewestMessageAt
            FROM Messages WHERE StreamId = @streamId GROUP BY StreamId
            """, new { streamId });
    }

    public async Task SaveMessagesAsync(IReadOnlyList<IncomingMessage> messages)
    {
        await using var connection = Open();
        // If an insert fails, disposal without commit rolls back the whole batch, though Ids
        // already read stay set on the earlier messages.
        await using var transaction = connection.BeginTransaction();
        foreach (var message in messages)
        {
            // RETURNING gives each row's AUTOINCREMENT id, so ids rise in list order; Processed
            // takes its default of 0.
            message.Id = await connection.ExecuteScalarAsync<long>("""
                INSERT INTO Messages (StreamId, ContentType, Payload, ReceivedAt, OrderingRequired)
                VALUES (@StreamId, @ContentType, @Payload, @ReceivedAt, @OrderingRequired) RETURNING Id
                """, message, transaction);
        }
        await transaction.CommitAsync();
    }

    public async Task<long> CreateRelayConfigAsync(RelayConfig relay)
    {
        await using var connection = Open();
        // RETURNING ConfigId hands back the id that AUTOINCREMENT assigned.
        return await connection.ExecuteScalarAsync<long>("""
            INSERT INTO RelayConfigs (StreamId, EndpointUrl, HttpMethod, Headers, TimeoutMs, RetryAttempts, RetryBackoffMs, Enabled)
            VALUES (@StreamId, @EndpointUrl, @HttpMethod, @Headers, @TimeoutMs, @RetryAttempts, @RetryBackoffMs, @Enabled)
            RETURNING ConfigId
            """, relay);
    }

    public async Task<IReadOnlyList<RelayConfig>> GetEnabledRelayConfigsAsync(string streamId)
    {
        await using var connection = Open();
        // Ordered by ConfigId, so relays come back in creation order; disabled relays are left
        // out.
        return (await connection.QueryAsync<RelayConfig>(
            "SELECT * FROM RelayConfigs WHERE StreamId = @streamId AND Enabled = 1 ORDER BY ConfigId", new { streamId })).AsList();
    }

    public async Task MarkMessageProcessedAsync(long messageId)
    {
        await using var connection = Open();
        // An unknown id changes nothing.
        await connection.ExecuteAsync("UPDATE Messages SET Processed = 1 WHERE Id = @messageId", new { messageId });
    }
}
