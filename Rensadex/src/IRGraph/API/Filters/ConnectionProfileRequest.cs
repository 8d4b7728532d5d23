namespace IRGraph.API.Filters;

/// <summary>
/// Fields is a free-form name-to-value map whose keys this type leaves open.
/// </summary>
internal sealed record ConnectionProfileRequest(Dictionary<string, string> Fields)
{
    /// <summary>For a connection by endpoint: its kind, where ("host:port"), and a reference to its secret.</summary>
    public string? ConnectionType { get; init; }
    public string? TargetEndpoint { get; init; }
    public string? CredentialRef { get; init; }
}
