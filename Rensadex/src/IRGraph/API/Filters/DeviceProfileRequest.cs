namespace IRGraph.API.Filters;

/// <summary>
/// Only FriendlyName and Tags are non-nullable; the other fields may be null.
/// </summary>
internal sealed record DeviceProfileRequest(
    string FriendlyName,
    string? Location,
    string? Role,
    string[] Tags,
    string? Description)
{
    /// <summary>For selecting an execution profile: its id and display name.</summary>
    public string? ProfileId { get; init; }
    public string? DisplayName { get; init; }
}
