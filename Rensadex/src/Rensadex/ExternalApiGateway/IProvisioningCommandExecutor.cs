namespace Rensadex.ExternalApiGateway;

/// <summary>Runs the commands of device provisioning.</summary>
public interface IProvisioningCommandExecutor;
