namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>What a consumer referring to this manifest may use on a node.</summary>
public sealed record CapabilityManifest(CapabilityManifestId Id, StreamingCapability StreamingCapability, PoolingCapability PoolingCapability)
{
    public static CapabilityManifest Create(CapabilityManifestId id, StreamingCapability streamingCapability, PoolingCapability poolingCapability) =>
        new(id, streamingCapability, poolingCapability);
}
