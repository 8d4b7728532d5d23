namespace Rensadex.Contracts.Devices;

/// <summary>One way the node can reach a device, as its discovery reported it.</summary>
public sealed record ConnectionCandidate(ConnectionType ConnectionType);
