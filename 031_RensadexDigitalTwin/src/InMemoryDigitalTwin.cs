using System.Collections.Concurrent;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DigitalTwin;

/// <summary>One resource of the twin: its last known value and how many times it changed.</summary>
public sealed record TwinResourceState(ConsumerId ConsumerId, string ResourceTarget, object? Value, long Version, DateTimeOffset UpdatedAt);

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
    /// command's parameters. Failed, partial and timed-out results leave the twin unchanged.
    /// </summary>
    public void ApplyUpdate(ConsumerId consumerId, CommandEnvelope command, DriverResult result)
    {
        if (result.Status == DriverResultStatus.Success)
            SetResourceState(consumerId, command.ResourceTarget, result.ConfirmedValue ?? command.Parameters);
    }

    /// <summary>Writes a resource's value directly, as the hydration from durable stores does.</summary>
    public void SetResourceState(ConsumerId consumerId, string resourceTarget, object? value) =>
        _resources.AddOrUpdate(
            (consumerId, resourceTarget),
            _ => new TwinResourceState(consumerId, resourceTarget, value, 1, DateTimeOffset.UtcNow),
            (_, existing) => existing with { Value = value, Version = existing.Version + 1, UpdatedAt = DateTimeOffset.UtcNow });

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
