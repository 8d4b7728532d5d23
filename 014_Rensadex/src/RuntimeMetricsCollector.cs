/// <summary>Command counts and latencies since the node started.</summary>
public sealed record RuntimeMetricsSnapshot(
    long TotalCommands,
    long SuccessfulCommands,
    long FailedCommands,
    double AverageLatencyMs,
    long MaxLatencyMs,
    DateTimeOffset? LastCommandAt,
    double UptimeSeconds);

/// <summary>
/// Counts the commands the API runs and how long they take. Created at start-up, so uptime runs
/// from the node's start.
/// </summary>
public sealed class RuntimeMetricsCollector
{
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private readonly Lock _lock = new();
    private long _total;
    private long _succeeded;
    private long _latencySumMs;
    private long _maxLatencyMs;
    private DateTimeOffset? _lastCommandAt;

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

    public RuntimeMetricsSnapshot GetSnapshot()
    {
        using (_lock.EnterScope())
        {
            return new RuntimeMetricsSnapshot(
                _total, _succeeded, _total - _succeeded,
                _total == 0 ? 0 : (double)_latencySumMs / _total,
                _maxLatencyMs, _lastCommandAt,
                (DateTimeOffset.UtcNow - _startedAt).TotalSeconds);
        }
    }
}
