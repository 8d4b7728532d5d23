namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Keeps the loaded driver configuration in step with rensadex-drivers.json: when the file
/// changes on disk, the driver loader reads it again.
/// </summary>
public sealed class DriverConfigSyncService(DriverLoader driverLoader, ILogger<DriverConfigSyncService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var file = Path.GetFullPath("rensadex-drivers.json");
        var seen = File.GetLastWriteTimeUtc(file);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            var written = File.GetLastWriteTimeUtc(file);
            if (written == seen) continue;
            seen = written;
            logger.LogInformation("{File} changed; reloading the driver config", file);
            await driverLoader.ReloadAsync(stoppingToken);
        }
    }
}
