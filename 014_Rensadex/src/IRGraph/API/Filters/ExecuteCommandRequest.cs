namespace IRGraph.API.Filters;

/// <summary>
/// Parameters and CorrelationId are nullable, and each parameter value may be null.
/// </summary>
internal sealed record ExecuteCommandRequest(
    string CommandType,
    Dictionary<string, object?>? Parameters,
    string? CorrelationId);
