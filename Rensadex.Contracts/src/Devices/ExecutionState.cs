namespace Rensadex.Contracts.Devices;

public enum ExecutionState
{
    Queued,
    Running,
    Completed,
    Failed,
    Rejected,
    Cancelled,
    Timeout,
    TimedOut = Timeout
}
