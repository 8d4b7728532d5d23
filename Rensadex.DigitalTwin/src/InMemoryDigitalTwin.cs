using System.Collections.Concurrent;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DigitalTwin;

/// <summary>One resource of the twin: its last known value and how many times it changed.</summary>
public sealed record TwinResourceState(ConsumerId ConsumerId, string ResourceTarget, object? Value, long Version, DateTimeOffset UpdatedAt)
{
    /// <summary>Names the resource across consumers: "consumer/resource".</summary>
    public string ResourceId => $"{ConsumerId.Value}/{ResourceTarget}";

    /// <summary>Why the last command on the resource failed; null again once a command succeeds.</summary>
    public string? DegradationReason { get; init; }

    /// <summary>The last command on the resource failed, so its value may no longer be the device's.</summary>
    public bool HasOperationalAttention => DegradationReason is not null;

    /// <summary>1 when the driver confirmed the value, 0 when the twin took it from the command or a store.</summary>
    public double AdapterConfidence { get; init; }

    /// <summary>The capability and the operator of the last successful command.</summary>
    public IReadOnlyDictionary<string, string> ExtraProperties { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// The node's model of every consumer's resources, kept in memory. Only successful results
/// change a resource; each change raises its version by one.
/// </summary>
public sealed class InMemoryDigitalTwin : IDigitalTwin
{
    private readonly ConcurrentDictionary<(ConsumerId, string), TwinResourceState> _resources = new();

    /// <summary>Consumers that have at least one resource in the twin.</summary>
    public IReadOnlyCollection<ConsumerId> KnownConsumerIds =>
        _resources.Keys.Select(k => k.Item1).Distinct().ToArray();

    /// <summary>
    /// Records a successful result: the driver's confirmed value when it reports one, else the
    /// command's parameters. Failed, partial and timed-out results leave the value and version
    /// unchanged and mark a known resource with the failure.
    /// </summary>
    public void ApplyUpdate(ConsumerId consumerId, CommandEnvelope command, DriverResult result)
    {
        if (result.Status == DriverResultStatus.Success)
            Set(consumerId, command.ResourceTarget, result.ConfirmedValue ?? command.Parameters, state => state with
            {
                DegradationReason = null,
                AdapterConfidence = result.ConfirmedValue is null ? 0 : 1,
                ExtraProperties = new Dictionary<string, string> { ["capability"] = command.CapabilityId.Value, ["producer"] = command.ProducerId.Value }
            });
        else
            while (_resources.TryGetValue((consumerId, command.ResourceTarget), out var existing)
                && !_resources.TryUpdate((consumerId, command.ResourceTarget), existing with { DegradationReason = result.ErrorMessage ?? result.Status.ToString() }, existing))
            {
            }
    }

    /// <summary>Writes a resource's value directly, as the hydration from durable stores does.</summary>
    public void SetResourceState(ConsumerId consumerId, string resourceTarget, object? value) =>
        Set(consumerId, resourceTarget, value, state => state with { DegradationReason = null, AdapterConfidence = 0 });

    private void Set(ConsumerId consumerId, string resourceTarget, object? value, Func<TwinResourceState, TwinResourceState> describe) =>
        _resources.AddOrUpdate(
            (consumerId, resourceTarget),
            _ => describe(new TwinResourceState(consumerId, resourceTarget, value, 1, DateTimeOffset.UtcNow)),
            (_, existing) => describe(existing with { Value = value, Version = existing.Version + 1, UpdatedAt = DateTimeOffset.UtcNow }));

    /// <summary>The resource's value, or null when the twin has never seen it.</summary>
    public Task<object> GetResourceStateAsync(ConsumerId consumerId, string resourceTarget, CancellationToken cancellationToken) =>
        Task.FromResult(_resources.TryGetValue((consumerId, resourceTarget), out var state) ? state.Value! : null!);

    /// <summary>Zero for a resource the twin has never seen.</summary>
    public Task<long> GetResourceVersionAsync(ConsumerId consumerId, string resourceTarget, CancellationToken cancellationToken) =>
        Task.FromResult(_resources.TryGetValue((consumerId, resourceTarget), out var state) ? state.Version : 0L);

    /// <summary>Every resource, ordered by consumer and resource.</summary>
    public IReadOnlyList<TwinResourceState> Snapshot() =>
        _resources.Values.OrderBy(r => r.ConsumerId.Value, StringComparer.Ordinal)
            .ThenBy(r => r.ResourceTarget, StringComparer.Ordinal).ToArray();
}
