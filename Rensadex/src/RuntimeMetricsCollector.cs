/// <summary>Command counts and latencies since the node started.</summary>
public sealed record RuntimeMetricsSnapshot(
    long TotalCommands,
    long SuccessfulCommands,
    long FailedCommands,
    double AverageLatencyMs,
    long MaxLatencyMs,
    DateTimeOffset? LastCommandAt,
    double UptimeSeconds,
    IReadOnlyDictionary<string, long> IntentsByStatus,
    long ValidationFailures);

/// <summary>
/// Counts the commands the API runs and how long they take. Created at start-up, so uptime runs
/// from the node's start.
/// </summary>
public sealed class RuntimeMetricsCollector : Rensadex.Node.Core.Observability.IMetricsProvider
{
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private readonly Lock _lock = new();
    private long _total;
    private long _succeeded;
    private long _latencySumMs;
    private long _maxLatencyMs;
    private DateTimeOffset? _lastCommandAt;
    private readonly Dictionary<string, long> _intentsByStatus = [];
    private long _validationFailures;

    public void RecordCommand(long latencyMs, bool success)
    {
        using (_lock.EnterScope())
        {
            _total++;
            if (success) _succeeded++;
            _latencySumMs += latencyMs;
            _maxLatencyMs = Math.Max(_maxLatencyMs, latencyMs);
            _lastCommandAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Counts a structured intent by how it ended.</summary>
    public void RecordIntent(string status)
    {
        using (_lock.EnterScope())
            _intentsByStatus[status] = _intentsByStatus.GetValueOrDefault(status) + 1;
    }

    /// <summary>Counts an intent that was refused or failed validation.</summary>
    public void RecordValidationFailure() => Interlocked.Increment(ref _validationFailures);

    public Task<RuntimeMetricsSnapshot> GetMetricsAsync(CancellationToken cancellationToken) => Task.FromResult(GetSnapshot());

    public RuntimeMetricsSnapshot GetSnapshot()
    {
        using (_lock.EnterScope())
        {
            return new RuntimeMetricsSnapshot(
                _total, _succeeded, _total - _succeeded,
                _total == 0 ? 0 : (double)_latencySumMs / _total,
                _maxLatencyMs, _lastCommandAt,
                (DateTimeOffset.UtcNow - _startedAt).TotalSeconds,
                new Dictionary<string, long>(_intentsByStatus), Interlocked.Read(ref _validationFailures));
        }
    }
}
