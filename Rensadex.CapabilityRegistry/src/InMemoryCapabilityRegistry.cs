using System.Collections.Concurrent;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.CapabilityRegistry;

/// <summary>
/// In-memory implementation of <see cref="Rensadex.Contracts.Core.ICapabilityRegistry"/>.
/// Uses a caller-supplied compiled capability catalog for schema lookups.
/// Subscribes to Driver capabilities-available domain events via an event bus.
///
/// Exposes RegisterAsync / GetImplementationsAsync / GetDefinitionAsync,
/// which read and write one underlying store.
/// </summary>
public sealed class InMemoryCapabilityRegistry : Rensadex.Contracts.Core.ICapabilityRegistry
{
    private readonly IReadOnlyDictionary<CapabilityId, CapabilityDefinition> _catalog;

    /// <summary>
    /// Driver declarations: one record per (consumer, capability) pair, holding that
    /// consumer's implementation declarations. Each <see cref="RegisterAsync"/> appends
    /// to the existing declarations for the pair.
    /// </summary>
    private readonly ConcurrentDictionary<(ConsumerId, CapabilityId), IReadOnlyCollection<ImplementationSpec>> _driverDeclarations = new();

    public InMemoryCapabilityRegistry(
        IReadOnlyDictionary<CapabilityId, CapabilityDefinition> catalog)
    {
        // The catalog is held by reference and never copied, so it must not be changed after
        // construction.
        _catalog = catalog;
    }

    /// <inheritdoc />
    public Task RegisterAsync(
        ConsumerId consumerId,
        IReadOnlyCollection<CapabilityOffering> capabilities,
        CancellationToken cancellationToken)
    {
        // An empty collection registers nothing and leaves existing declarations untouched.
        foreach (var offering in capabilities)
        {
            var declarationKey = (consumerId, offering.Definition.Id);

            // Each call builds a new array, so readers holding an earlier collection never see it
            // change; the update delegate may run more than once under contention.
            _driverDeclarations.AddOrUpdate(
                declarationKey,
                _ => [offering.Implementation],
                (_, existing) => [.. existing, offering.Implementation]);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyCollection<ImplementationSpec>> GetImplementationsAsync(
        CapabilityId capabilityId,
        ConsumerId consumerId,
        CancellationToken cancellationToken)
    {
        // Key order is (consumer, capability), the reverse of this method's parameters.
        var implementations = _driverDeclarations
            .GetValueOrDefault((consumerId, capabilityId), []);

        return Task.FromResult(implementations);
    }

    /// <inheritdoc />
    public Task<CapabilityDefinition?> GetDefinitionAsync(
        CapabilityId capabilityId,
        CancellationToken cancellationToken)
    {
        // Returns null for ids not in the catalog, independent of any registrations.
        return Task.FromResult(_catalog.GetValueOrDefault(capabilityId));
    }

    /// <summary>
    /// Returns a snapshot of all registered capabilities per consumer.
    /// Used by the visualization layer to build the full graph.
    /// </summary>
    public IReadOnlyCollection<CapabilityRegistration> Snapshot() =>
        [.. _driverDeclarations.Select(kvp => new CapabilityRegistration(kvp.Key.Item1, kvp.Key.Item2, kvp.Value))];

    /// <summary>
    /// Subscribes to the event bus for Driver capabilities-available events.
    /// Driver registration flows through here rather than direct method calls.
    /// </summary>
    public IDisposable SubscribeToEventBus(IEventBus eventBus) =>
        eventBus.Subscribe(HandleDriverCapabilitiesAvailableAsync);

    private Task HandleDriverCapabilitiesAvailableAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
    {
        // Events of other types or with a malformed payload are ignored silently.
        if (!DriverCapabilitiesAvailableEvent.TryParse(domainEvent, out var ownerId, out var capabilities))
            return Task.CompletedTask;

        return RegisterAsync(ownerId, capabilities, cancellationToken);
    }
}
