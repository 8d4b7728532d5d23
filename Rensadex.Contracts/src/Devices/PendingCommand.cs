/*
 * Immutable records for a queued device command with its retry count and a recorded device event,
 * each carrying a string-keyed value map.
 */
namespace Rensadex.Contracts.Devices;

public sealed record PendingCommand(
    string CommandId,
    string CommandType,
    IReadOnlyDictionary<string, object?> Parameters,
    DateTimeOffset EnqueuedAt,
    int RetryCount = 0);

public sealed record PendingEvent(
    string EventId,
    string EventType,
    IReadOnlyDictionary<string, object?> Payload,
    DateTimeOffset OccurredAt);
