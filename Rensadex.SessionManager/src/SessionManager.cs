/*
 * Keeps operator sessions in process memory, keyed by an id made from a new GUID string. Opening
 * stores an Open record. Closing and recovering each write back a copy of the stored record with
 * only its status changed. Every lookup goes through one helper that throws for unknown ids.
 */
using System.Collections.Concurrent;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Services;

namespace Rensadex.SessionManager;

public enum SessionStatus
{
    Open = 0,
    Closed = 1
}

public sealed record SessionRecord(
    SessionId SessionId,
    OperatorId OperatorId,
    DateTimeOffset OpenedAt,
    SessionStatus Status);

public sealed class InMemorySessionManager : ISessionManager
{
    private readonly ConcurrentDictionary<SessionId, SessionRecord> _sessions = new();

    public Task<SessionId> OpenSessionAsync(OperatorId operatorId, CancellationToken cancellationToken)
    {
        var sessionId = new SessionId(Guid.NewGuid().ToString());

        var record = new SessionRecord(
            sessionId,
            operatorId,
            DateTimeOffset.UtcNow,
            SessionStatus.Open);

        _sessions[sessionId] = record;
        return Task.FromResult(sessionId);
    }

    public Task CloseSessionAsync(SessionId sessionId, CancellationToken cancellationToken)
    {
        // Unknown ids throw before any write, so closing never creates a record.
        var existing = GetSession(sessionId);
        _sessions[sessionId] = existing with { Status = SessionStatus.Closed };
        return Task.CompletedTask;
    }

    public Task RecoverAsync(SessionId sessionId, CancellationToken cancellationToken)
    {
        var existing = GetSession(sessionId);
        // Recovery reopens any known session, even one never closed, and keeps the original
        // OpenedAt.
        _sessions[sessionId] = existing with { Status = SessionStatus.Open };
        return Task.CompletedTask;
    }

    public SessionRecord GetSnapshot(SessionId sessionId) => GetSession(sessionId);

    private SessionRecord GetSession(SessionId sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var record))
        {
            throw new KeyNotFoundException($"Session '{sessionId}' is not known to this session manager.");
        }

        return record;
    }
}
