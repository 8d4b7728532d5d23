namespace Rensadex.Contracts.Capabilities;

/// <summary>
/// A catalog registration: a capability definition paired with exactly one of
/// its implementations.
/// </summary>
public sealed record CapabilityOffering(
    CapabilityDefinition Definition,
    ImplementationSpec Implementation);
