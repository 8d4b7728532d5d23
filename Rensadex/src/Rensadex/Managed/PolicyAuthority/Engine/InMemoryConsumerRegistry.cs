using System.Collections.Concurrent;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>The consumers and capability manifests known to the policy authority; a consumer's manifest must be registered first.</summary>
public sealed class InMemoryConsumerRegistry
{
    private readonly ConcurrentDictionary<CapabilityManifestId, CapabilityManifest> _manifests = new();
    private readonly ConcurrentDictionary<ConsumerId, ConsumerDefinition> _consumers = new();

    public void RegisterManifest(CapabilityManifest manifest) => _manifests[manifest.Id] = manifest;

    public void Register(ConsumerDefinition consumer)
    {
        if (!_manifests.ContainsKey(consumer.ManifestRef))
            throw new InvalidOperationException($"Consumer '{consumer.Id}' refers to unknown manifest '{consumer.ManifestRef}'.");
        _consumers[consumer.Id] = consumer;
    }

    public ConsumerDefinition? Find(ConsumerId id) => _consumers.GetValueOrDefault(id);

    public CapabilityManifest? FindManifest(CapabilityManifestId id) => _manifests.GetValueOrDefault(id);
}
