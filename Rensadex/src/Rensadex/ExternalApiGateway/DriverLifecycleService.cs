namespace Rensadex.ExternalApiGateway;

/// <summary>Runs the <see cref="DriverLifecycleMonitor"/> check every two seconds.</summary>
public sealed class DriverLifecycleService(DriverLifecycleMonitor monitor) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        do
            await monitor.CheckAsync(stoppingToken);
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
