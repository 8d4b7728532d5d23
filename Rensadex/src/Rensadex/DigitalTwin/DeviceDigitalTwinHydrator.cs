using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;
using Rensadex.DeviceRegistry;

namespace Rensadex.DigitalTwin;

/// <summary>
/// Writes every known device into the digital twin from the durable stores (the device registry
/// and the saved connection profiles), under the node's own consumer id and the resource target
/// devices/{deviceId}. Secrets stay out: a profile contributes only its driver, endpoint and
/// validation state.
/// </summary>
internal static class DeviceDigitalTwinHydrator
{
    public static Task HydrateFromPersistenceAsync(IServiceProvider services, Guid nodeId, ILogger logger)
    {
        var twin = services.GetRequiredService<InMemoryDigitalTwin>();
        var profiles = services.GetRequiredService<ConnectionProfileStore>();
        var consumer = new ConsumerId(nodeId.ToString());
        var devices = services.GetRequiredService<IDeviceRegistry>().GetAll();
        foreach (var device in devices)
        {
            var profile = profiles.Get(device.Id);
            twin.SetResourceState(consumer, $"devices/{device.Id.Value}", new
            {
                nodeId,
                deviceId = device.Id.Value,
                displayName = device.DisplayName,
                lifecycle = device.State.Lifecycle.ToString(),
                resolvedDriverId = device.ResolvedDriverId?.Value,
                connection = profile is null ? null : new
                {
                    driverId = profile.DriverId.Value,
                    host = profile.Host,
                    port = profile.Port,
                    isValidated = profile.IsValidated,
                    version = profile.Version
                }
            });
        }

        logger.LogInformation("Digital twin hydrated with {Count} device(s)", devices.Count);
        return Task.CompletedTask;
    }
}
