using System.Collections.Concurrent;

/// <summary>One stage a command passed through, with what the stage reported.</summary>
public sealed record PipelineStage(string Name, DateTimeOffset At, object? Details);

/// <summary>The recorded path of one command through the pipeline.</summary>
public sealed class PipelineTrace(string traceId)
{
    private readonly List<PipelineStage> _stages = [];

    public string TraceId { get; } = traceId;
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; internal set; }
    public string Status { get; internal set; } = "Running";
    public string? Error { get; internal set; }

    public IReadOnlyList<PipelineStage> Stages
    {
        get { lock (_stages) return [.. _stages]; }
    }

    internal void Add(PipelineStage stage)
    {
        lock (_stages) _stages.Add(stage);
    }
}

/// <summary>
/// Keeps the most recent pipeline traces in memory, keyed by trace id; the oldest are dropped
/// beyond the capacity.
/// </summary>
public sealed class PipelineTraceStore
{
    private const int _capacity = 500;
    private readonly ConcurrentDictionary<string, PipelineTrace> _traces = new();
    private readonly ConcurrentQueue<string> _order = new();

    internal PipelineTrace Start(string traceId)
    {
        var trace = new PipelineTrace(traceId);
        _traces[traceId] = trace;
        _order.Enqueue(traceId);
        while (_order.Count > _capacity && _order.TryDequeue(out var oldest))
            _traces.TryRemove(oldest, out _);
        return trace;
    }

    /// <summary>Null when the trace is unknown or has been dropped.</summary>
    public PipelineTrace? Get(string traceId) => _traces.GetValueOrDefault(traceId);
}
