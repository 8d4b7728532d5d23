/*
 * Four severities for session events, with values rising from Info to Critical.
 */
namespace Rensadex.Contracts.Devices;

public enum SessionEventSeverity
{
    Info,
    Warning,
    Error,
    Critical
}
