namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>
/// Decides whether a consumer may use a node: it must hold the manifest it refers to, and that
/// manifest must grant it streams or pooled connections.
/// </summary>
public sealed class PolicyAuthorityEngine
{
    public bool Evaluate(string nodeId, ConsumerDefinition consumer, CapabilityManifest? manifest) =>
        !string.IsNullOrEmpty(nodeId)
        && manifest is not null
        && manifest.Id == consumer.ManifestRef
        && (manifest.StreamingCapability.MaxStreams > 0 || manifest.PoolingCapability.MaxPoolSize > 0);
}
