/*
 * Stores event envelopes as rows of one SQLite table over a single connection that stays open for
 * the store's lifetime. The constructor opens the connection and creates the schema. AppendAsync
 * and ReadBySessionAsync each take the same one-slot semaphore before touching the connection, so
 * their commands never overlap. Payloads are stored as JSON text through PayloadCodec, and ids and
 * timestamps are stored as text that MapRow parses back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;
using Microsoft.Data.Sqlite;

namespace Rensadex.EventStore;

public sealed class SqliteEventStore : IEventStore, IAsyncDisposable
{
    private readonly SqliteConnection _connection;
    /// <summary>
    /// With one slot, at most one command runs on the shared connection at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);

    public SqliteEventStore(string connectionString)
    {
        _connection = new SqliteConnection(connectionString);
        // Initialize needs an open connection, and running it here means the schema exists before
        // any append or read.
        _connection.Open();
        Initialize();
    }

    public async Task AppendAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
    {
        // The wait sits before the try so that a cancelled wait, which acquires nothing, never
        // reaches Release.
        await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO events
                    (event_id, session_id, correlation_id, causation_id, producer_id, event_type, timestamp, is_simulated, payload_json)
                VALUES
                    ($eventId, $sessionId, $correlationId, $causationId, $producerId, $eventType, $timestamp, $isSimulated, $payloadJson);
                """;

            command.Parameters.AddWithValue("$eventId", domainEvent.EventId.Value.ToString());
            // A missing session is written as SQL NULL, and such rows never match the equality
            // filter in ReadBySessionAsync.
            command.Parameters.AddWithValue("$sessionId", domainEvent.SessionId?.Value is null ? DBNull.Value : domainEvent.SessionId.Value.Value);
            command.Parameters.AddWithValue("$correlationId", domainEvent.CorrelationId.Value.ToString());
            command.Parameters.AddWithValue("$causationId", domainEvent.CausationId?.ToString() is null ? DBNull.Value : domainEvent.CausationId.Value.ToString());
            command.Parameters.AddWithValue("$producerId", domainEvent.ProducerId.Value);
            command.Parameters.AddWithValue("$eventType", domainEvent.EventType);
            // The round-trip "O" format keeps the offset and full precision, and
            // DateTimeOffset.Parse in MapRow reads it back.
            command.Parameters.AddWithValue("$timestamp", domainEvent.Timestamp.ToString("O"));
            command.Parameters.AddWithValue("$isSimulated", domainEvent.IsSimulated ? 1 : 0);
            command.Parameters.AddWithValue("$payloadJson", PayloadCodec.Encode(domainEvent.Payload));

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async IAsyncEnumerable<EventEnvelope> ReadBySessionAsync(SessionId sessionId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Rows are copied into a list while the lock is held, and the lock is released before any
        // yield, so a slow consumer never blocks appends. The result is a snapshot: events
        // appended after loading do not appear.
        await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        List<EventEnvelope> loaded;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                """
                SELECT event_id, session_id, correlation_id, causation_id, producer_id, event_type, timestamp, is_simulated, payload_json
                FROM events
                WHERE session_id = $sessionId
                ORDER BY sequence ASC;
                """;
            command.Parameters.AddWithValue("$sessionId", sessionId.Value);

            loaded = new List<EventEnvelope>();
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                loaded.Add(MapRow(reader));
            }
        }
        finally
        {
            _connectionLock.Release();
        }

        foreach (var record in loaded)
        {
            // Cancellation is still checked for each yielded event after the lock has been
            // released.
            cancellationToken.ThrowIfCancellationRequested();
            yield return record;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _connectionLock.Dispose();
        await _connection.DisposeAsync().ConfigureAwait(false);
    }

    private void Initialize()
    {
        using var pragmaCommand = _connection.CreateCommand();
        // WAL lets readers run alongside a writer, and NORMAL syncs to disk less often than FULL.
        pragmaCommand.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        pragmaCommand.ExecuteNonQuery();

        using var createCommand = _connection.CreateCommand();
        // IF NOT EXISTS lets this run on every construction against an existing database file. The
        // session index serves the WHERE clause in ReadBySessionAsync.
        createCommand.CommandText =
            """
            CREATE TABLE IF NOT EXISTS events (
                sequence INTEGER PRIMARY KEY AUTOINCREMENT,
                event_id TEXT NOT NULL,
                session_id TEXT,
                correlation_id TEXT NOT NULL,
                causation_id TEXT,
                producer_id TEXT NOT NULL,
                event_type TEXT NOT NULL,
                timestamp TEXT NOT NULL,
                is_simulated INTEGER NOT NULL,
                payload_json TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_events_session ON events(session_id);
            """;
        createCommand.ExecuteNonQuery();
    }

    private static EventEnvelope MapRow(SqliteDataReader reader)
    {
        // These ordinals follow the SELECT column order in ReadBySessionAsync, so reordering that
        // list means changing every index here.
        var sessionText = reader.IsDBNull(1) ? null : reader.GetString(1);
        var causationText = reader.IsDBNull(3) ? null : reader.GetString(3);

        // Guid.Parse and DateTimeOffset.Parse throw on text that is not in the form AppendAsync
        // writes.
        return new EventEnvelope
        {
            EventId = new EventId(Guid.Parse(reader.GetString(0))),
            SessionId = sessionText is null ? null : new SessionId(sessionText),
            CorrelationId = new CorrelationId(Guid.Parse(reader.GetString(2))),
            CausationId = causationText is null ? null : Guid.Parse(causationText),
            ProducerId = new OperatorId(reader.GetString(4)),
            EventType = reader.GetString(5),
            Timestamp = DateTimeOffset.Parse(reader.GetString(6)),
            IsSimulated = reader.GetInt32(7) != 0,
            Payload = PayloadCodec.Decode(reader.GetString(8))
        };
    }
}
