/*
 * Classifies session events by the area of work they belong to.
 */
namespace Rensadex.Contracts.Devices;

public enum SessionEventCategory
{
    Discovery,
    Provisioning,
    Operation,
    Execution,
    Telemetry,
    Alert,
    Security,
    Recovery
}
