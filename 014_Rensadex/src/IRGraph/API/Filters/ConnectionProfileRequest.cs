namespace IRGraph.API.Filters;

/// <summary>
/// Fields is a free-form name-to-value map whose keys this type leaves open.
/// </summary>
internal sealed record ConnectionProfileRequest(Dictionary<string, string> Fields);
