using System.Text.Json;
using Rensadex.CapabilityRegistry;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Primitives;
using Rensadex.Node.Security;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The node's capability registry: the capability definitions of capability-registry.example.json
/// over the driver registrations that <see cref="InMemoryCapabilityRegistry"/> holds. Loading the
/// file is recorded in the audit log.
/// </summary>
public sealed class CapabilityRegistryLoader : ICapabilityRegistry
{
    private readonly InMemoryCapabilityRegistry _registrations;
    private readonly IReadOnlyDictionary<CapabilityId, CapabilityDefinition> _definitions;

    public CapabilityRegistryLoader(
        string filePath,
        InMemoryCapabilityRegistry registrations,
        CapabilityRegistryLoaderOptions options,
        AuditLogger auditLogger,
        ILogger<CapabilityRegistryLoader> logger)
    {
        _registrations = registrations;
        var document = JsonSerializer.Deserialize<CapabilityRegistryDocument>(File.ReadAllText(filePath), CompiledCommandCatalog.Json)!;
        _definitions = document.Capabilities.ToDictionary(
            c => new CapabilityId(c.Id),
            c => new CapabilityDefinition(new CapabilityId(c.Id), CapabilityVersion.Parse(c.Version), new Dictionary<string, CapabilityParameterSchema>(), c.Description));
        auditLogger.Write("capability-registry.loaded", filePath, new { document.Revision, definitions = _definitions.Count });
        logger.LogInformation("Loaded {Count} capability definitions from {File}", _definitions.Count, filePath);
    }

    public Task RegisterAsync(ConsumerId consumerId, IReadOnlyCollection<CapabilityOffering> capabilities, CancellationToken cancellationToken) =>
        _registrations.RegisterAsync(consumerId, capabilities, cancellationToken);

    public Task<IReadOnlyCollection<ImplementationSpec>> GetImplementationsAsync(CapabilityId capabilityId, ConsumerId consumerId, CancellationToken cancellationToken) =>
        _registrations.GetImplementationsAsync(capabilityId, consumerId, cancellationToken);

    public async Task<CapabilityDefinition?> GetDefinitionAsync(CapabilityId capabilityId, CancellationToken cancellationToken) =>
        _definitions.GetValueOrDefault(capabilityId) ?? await _registrations.GetDefinitionAsync(capabilityId, cancellationToken);
}
