using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Runtime state for an alert that has fired (and may or may not have cleared).
/// </summary>
public sealed record ActiveAlert(
    string        AlertId,
    string        PolicyId,
    DeviceId      DeviceId,
    AlertSeverity Severity,
    string        Message,
    DateTimeOffset FiredAt,
    DateTimeOffset? ClearedAt)
{
    /// <summary>
    /// Cleared alerts stay on record; only a null ClearedAt counts as still firing.
    /// </summary>
    public bool IsActive => ClearedAt is null;

    /// <summary>
    /// For an open alert this grows on each read, measured against the current UTC time.
    /// </summary>
    public TimeSpan Duration =>
        (ClearedAt ?? DateTimeOffset.UtcNow) - FiredAt;
}
