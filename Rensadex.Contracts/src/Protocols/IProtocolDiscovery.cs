namespace Rensadex.Contracts.Protocols;

/// <summary>
/// A discovery source that finds devices on this machine by the protocol they answer to.
/// </summary>
public interface IProtocolDiscovery;
