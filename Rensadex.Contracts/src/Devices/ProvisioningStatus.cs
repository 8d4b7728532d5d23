/*
 * Provisioning progress: running, paused for input, or ended in success or failure.
 */
namespace Rensadex.Contracts.Devices;

public enum ProvisioningStatus
{
    InProgress,
    WaitingForInput,
    Completed,
    Failed
}
