/// <summary>What the pipeline reports before it has run a command.</summary>
public static class PipelineBootstrap
{
    /// <summary>A trace with no stages and the status "None", standing for "no command yet".</summary>
    public static PipelineTrace EmptyLast => new(string.Empty) { Status = "None" };
}
