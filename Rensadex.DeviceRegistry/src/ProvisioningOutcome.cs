using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>How far provisioning a device got: successful unless a step failed, with each step.</summary>
public sealed record ProvisioningOutcome(bool IsSuccess, IReadOnlyList<ProvisioningTimelineEntry> SubResults);
