using Rensadex.DeviceRegistry;

namespace Rensadex.ExternalApiGateway;

/// <summary>Brings back, when the node starts, the devices and connection profiles it persisted.</summary>
public sealed class DeviceBootstrapService(DeviceRegistryPersistence persistence, InMemoryDeviceRegistry registry, ConnectionProfileStore profileStore) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        persistence.Restore(registry);
        profileStore.Restore();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
