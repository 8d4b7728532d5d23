/// <summary>Turns a trace id from a URL into the answer about that trace.</summary>
public static class PipelineTraceHydrator
{
    /// <summary>The stored trace, found by its id as given; or, when none is stored, the id with found = false.</summary>
    public static object HydrateTraceResponse(string traceId, PipelineTraceStore store) =>
        store.Get(traceId.Trim()) is { } trace
            ? trace
            : new { traceId, found = false, detail = $"No pipeline trace is stored for '{traceId}'." };
}
