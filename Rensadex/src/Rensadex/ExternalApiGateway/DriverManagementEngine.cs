using Rensadex.CapabilityRegistry;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>Manages the drivers loaded in the local runtime and the capabilities they register.</summary>
public sealed class DriverManagementEngine(LocalDriverRuntime runtime, InMemoryCapabilityRegistry capabilityRegistry, ThreadOwnershipGuard ownershipGuard);
