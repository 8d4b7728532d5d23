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
    private volatile PipelineTrace? _last;

    internal PipelineTrace Start(string traceId)
    {
        var trace = new PipelineTrace(traceId);
        _traces[traceId] = trace;
        _last = trace;
        _order.Enqueue(traceId);
        while (_order.Count > _capacity && _order.TryDequeue(out var oldest))
            _traces.TryRemove(oldest, out _);
        return trace;
    }

    /// <summary>Null when the trace is unknown or has been dropped.</summary>
    public PipelineTrace? Get(string traceId) => _traces.GetValueOrDefault(traceId);

    /// <summary>The trace of a structured intent, kept under its id's hyphenated form.</summary>
    public PipelineTrace? TryGet(Guid traceId) => Get(traceId.ToString("D"));

    /// <summary>The most recently started trace, or null before the first command.</summary>
    public PipelineTrace? TryGetLast() => _last;

    /// <summary>The trace of a structured intent as JSON, or null when it is unknown.</summary>
    public Task<System.Text.Json.JsonElement?> TryGetPipelineJsonAsync(Guid traceId, CancellationToken cancellationToken) =>
        Task.FromResult(TryGet(traceId) is { } trace
            ? System.Text.Json.JsonSerializer.SerializeToElement(trace, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
            : (System.Text.Json.JsonElement?)null);
}
