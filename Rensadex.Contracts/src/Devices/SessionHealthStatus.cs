/*
 * Session health, with Unknown as the default zero value.
 */
namespace Rensadex.Contracts.Devices;

public enum SessionHealthStatus
{
    Unknown,
    Healthy,
    Degraded,
    Critical
}
