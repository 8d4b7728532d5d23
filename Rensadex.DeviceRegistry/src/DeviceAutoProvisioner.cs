using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Brings devices that come back after being offline through provisioning again, reusing their
/// earlier driver resolution (see <see cref="DeviceProvisioningService.AutoReconnectAsync"/>).
/// </summary>
public sealed class DeviceAutoProvisioner
{
    private readonly DeviceProvisioningService _provisioningService;

    public DeviceAutoProvisioner(DeviceProvisioningService provisioningService)
    {
        _provisioningService = provisioningService;
    }

    /// <summary>
    /// Devices run in parallel; one device's failure is logged and does not stop the others.
    /// </summary>
    public Task ProcessReappearedAsync(IReadOnlyList<DeviceId> deviceIds, CancellationToken cancellationToken = default) =>
        Task.WhenAll(deviceIds.Select(async id =>
        {
            try
            {
                await _provisioningService.AutoReconnectAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[DeviceAutoProvisioner] Auto-provisioning of '{id.Value}' failed: {ex.Message}");
            }
        }));
}
