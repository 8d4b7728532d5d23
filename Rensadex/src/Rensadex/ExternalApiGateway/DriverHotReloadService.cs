using Rensadex.Contracts.Commands;
using Rensadex.DriverRuntime;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Reloads the drivers without a restart when a driver package changes: when a file under the
/// drivers directory is added or written, the driver config is read again and the drivers it
/// enables are loaded.
/// </summary>
public sealed class DriverHotReloadService(
    IDriverDirectoryResolver directoryResolver,
    DriverLoader driverLoader,
    ILocalDriverRuntime runtime,
    ICommandCatalog catalog,
    IRegisteredDriverCatalog driverCatalog,
    ILogger<DriverHotReloadService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var seen = LatestWrite();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            var latest = LatestWrite();
            if (latest == seen) continue;
            seen = latest;
            logger.LogInformation("Driver packages in {Directory} changed; reloading the drivers", directoryResolver.DriversDirectory);
            await driverLoader.ReloadAsync(stoppingToken);
            await driverLoader.LiveLoadAsync(runtime, catalog, driverCatalog, stoppingToken);
        }
    }

    private (int Files, DateTime Written) LatestWrite()
    {
        var files = Directory.Exists(directoryResolver.DriversDirectory)
            ? Directory.GetFiles(directoryResolver.DriversDirectory, "*", SearchOption.AllDirectories)
            : [];
        return (files.Length, files.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max());
    }
}
