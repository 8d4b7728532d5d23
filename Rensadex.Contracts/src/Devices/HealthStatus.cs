namespace Rensadex.Contracts.Devices;

public enum HealthStatus
{
    Healthy,
    Degraded,
    Unreachable
}
