namespace Rensadex.Contracts.Devices;

/// <summary>
/// Outcome of looking a device up by a resource id. AmbiguityDetail is set only when the id
/// matched more than one record, in which case Device stays null.
/// </summary>
public sealed record DeviceSearchResult(bool Found, DeviceRecord? Device, string? AmbiguityDetail);
