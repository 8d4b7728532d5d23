using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// Caller-editable profile metadata associated with a unified device id.
/// </summary>
public sealed record DeviceProfile(
    DeviceId DeviceId,
    string? FriendlyName,
    string? Location,
    string? Role,
    IReadOnlyList<string> Tags,
    string? Description)
{
    /// <summary>
    /// Every optional field is null and Tags is an empty list rather than null, so callers can
    /// enumerate it safely.
    /// </summary>
    public static DeviceProfile Empty(DeviceId id) =>
        new(
            id,
            null,
            null,
            null,
            [],
            null);
}
