namespace Rensadex.ExternalApiGateway;

/// <summary>The state of the driver runtime, shared by the services that use it.</summary>
public sealed class DriverRuntimeState;
