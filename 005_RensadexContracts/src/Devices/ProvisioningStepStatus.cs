namespace Rensadex.Contracts.Devices;

/// <summary>
/// Per-step state; Skipped marks a step not run rather than failed.
/// </summary>
public enum ProvisioningStepStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Skipped
}
