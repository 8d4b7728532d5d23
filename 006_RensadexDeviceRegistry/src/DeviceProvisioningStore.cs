using System.Collections.Concurrent;
using Rensadex.Contracts.Devices;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// In-memory store for provisioning lifecycle data:
/// resolutions, timelines, activations.
/// </summary>
public sealed class DeviceProvisioningStore
{
    /// <summary>
    /// Keys are the raw DeviceId string, so two ids with the same Value share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DriverResolutionResult> _resolutions = new();
    private readonly ConcurrentDictionary<string, ProvisioningTimeline> _timelines = new();
    private readonly ConcurrentDictionary<string, ActivationResult> _activations = new();

    public void StoreResolution(Rensadex.Contracts.Primitives.DeviceId id, DriverResolutionResult r)
        => _resolutions[id.Value] = r;

    public DriverResolutionResult? GetResolution(Rensadex.Contracts.Primitives.DeviceId id)
        => _resolutions.TryGetValue(id.Value, out var r) ? r : null;

    public void StoreTimeline(Rensadex.Contracts.Primitives.DeviceId id, ProvisioningTimeline t)
        => _timelines[id.Value] = t;

    public ProvisioningTimeline? GetTimeline(Rensadex.Contracts.Primitives.DeviceId id)
        => _timelines.TryGetValue(id.Value, out var t) ? t : null;

    public void StoreActivation(Rensadex.Contracts.Primitives.DeviceId id, ActivationResult a)
        => _activations[id.Value] = a;

    public ActivationResult? GetActivation(Rensadex.Contracts.Primitives.DeviceId id)
        => _activations.TryGetValue(id.Value, out var a) ? a : null;

    public IReadOnlyList<DriverResolutionResult> GetAllResolutions()
        => [.. _resolutions.Values];
}
