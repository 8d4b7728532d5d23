using System;
using System.Collections.Generic;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Append-only audit record for significant events that occurred within a session lifecycle.
/// Provides a chronological journal independent of the current session health state.
/// </summary>
public sealed record SessionEventEntry(
    string EntryId,
    DeviceId DeviceId,
    SessionEventCategory Category,
    SessionEventSeverity Severity,
    string Message,
    string? CorrelationId,
    IReadOnlyDictionary<string, object> Metadata,
    DateTimeOffset OccurredAt
)
{
    /// <summary>
    /// Creates a <see cref="SessionEventEntry"/> stamped with the current UTC time.
    /// A unique entry ID is generated automatically.
    /// </summary>
    public static SessionEventEntry Create(
        DeviceId deviceId,
        SessionEventCategory category,
        SessionEventSeverity severity,
        string message,
        string? correlationId = null,
        IReadOnlyDictionary<string, object>? metadata = null) =>
        new(
            EntryId: Guid.NewGuid().ToString("N"),
            DeviceId: deviceId,
            Category: category,
            Severity: severity,
            Message: message,
            CorrelationId: correlationId,
            Metadata: metadata ?? new Dictionary<string, object>(),
            OccurredAt: DateTimeOffset.UtcNow
        );
}
