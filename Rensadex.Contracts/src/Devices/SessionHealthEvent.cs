using System;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Base type for session health transition events.
/// </summary>
public abstract record SessionHealthEvent()
{
    /// <summary>
    /// Required, so every derived health event must name its device at construction.
    /// </summary>
    public required DeviceId DeviceId { get; init; }

    /// <summary>
    /// Defaults to creation time in UTC; callers may override when replaying recorded events.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}
