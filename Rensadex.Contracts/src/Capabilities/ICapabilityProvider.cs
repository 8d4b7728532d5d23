namespace Rensadex.Contracts.Capabilities;

/// <summary>Something that advertises the capabilities it offers.</summary>
public interface ICapabilityProvider
{
    Task<IReadOnlyCollection<CapabilityOffering>> GetCapabilitiesAsync(CancellationToken cancellationToken);
}
