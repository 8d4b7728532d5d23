using System.Collections.Concurrent;

namespace Rensadex.ExternalApiGateway.Diagnostics;

/// <summary>
/// Thread-safe store for per-driver initialization failure messages.
/// Read by <see cref="DiagnosticsAggregator"/> for the diagnostics snapshot.
/// </summary>
public sealed class DriverInitializationTracker
{
    /// <summary>
    /// Only the latest failure per driver is kept, and a new record overwrites the old one.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastFailures = new();

    /// <summary>
    /// The message is redacted on entry, so stored text never holds the raw message.
    /// </summary>
    public void RecordFailure(string driverId, string message) =>
        _lastFailures[driverId] = DiagnosticRedactor.Redact(message);

    public void ClearFailure(string driverId) =>
        _lastFailures.TryRemove(driverId, out _);

    /// <summary>
    /// This returns zero or one entry.
    /// </summary>
    public IReadOnlyList<string> GetErrors(string driverId)
    {
        if (_lastFailures.TryGetValue(driverId, out var err))
            return [err];
        return [];
    }
}
