namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Keeps the driver configuration in step with the gateway's: once the runtime is claimed for an
/// organization, the driver config records that organization too.
/// </summary>
public sealed class GatewayConfigSyncService(IGatewayConfigHolder configHolder, DriverLoader driverLoader) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        do
        {
            if (configHolder.Config?.OrganizationId is { Length: > 0 } organizationId && driverLoader.Config.OrganizationId != organizationId)
                driverLoader.UpdateConfig(new DriverConfig { Drivers = driverLoader.Config.Drivers, OrganizationId = organizationId });
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
