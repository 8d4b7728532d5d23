/// <summary>
/// Records one command's way through the pipeline into the <see cref="PipelineTraceStore"/>,
/// stage by stage, and how it ended.
/// </summary>
public sealed class InstrumentedPipeline(string traceId, PipelineTraceStore traceStore)
{
    private readonly PipelineTrace _trace = traceStore.Start(traceId);

    public void Record(string stage, object? details) => _trace.Add(new PipelineStage(stage, DateTimeOffset.UtcNow, details));

    public void Complete() => End("Completed", null);

    public void Fail(string error) => End("Failed", error);

    private void End(string status, string? error)
    {
        _trace.Status = status;
        _trace.Error = error;
        _trace.CompletedAt = DateTimeOffset.UtcNow;
    }
}
