namespace Rensadex.Contracts.Devices;

public enum AlertSeverity
{
    Info,
    Warning,
    Error,
    Critical
}
