namespace Rensadex.ExternalApiGateway;

/// <summary>Runs the commands of device provisioning on the driver runtime.</summary>
public sealed class DriverRuntimeProvisioningExecutor : IProvisioningCommandExecutor;
