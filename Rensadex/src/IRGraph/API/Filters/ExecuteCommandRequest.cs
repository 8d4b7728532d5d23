namespace IRGraph.API.Filters;

/// <summary>
/// Parameters and CorrelationId are nullable, and each parameter value may be null.
/// </summary>
internal sealed record ExecuteCommandRequest(
    string CommandType,
    Dictionary<string, object?>? Parameters,
    string? CorrelationId)
{
    /// <summary>The command's id in the device's command catalog, and the session it runs in.</summary>
    public string? CommandId { get; init; }
    public string? SessionId { get; init; }
}
