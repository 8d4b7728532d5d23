#region RATIONALE

// DeviceCommandResult is immutable and returned by the driver actor once execution has completed or failed.
// ExecutionTimeMs lets DriverWorkerService measure per-command timing.
// QueueTimeMs exposes mailbox wait time, useful for detecting a stalling driver.
// DeviceId travels with every result so panels can identify themselves.

#endregion RATIONALE

using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

/// <summary>
/// The outcome of a single driver command, returned to the caller.
/// </summary>
public sealed record DeviceCommandResult(
    string ExecutionId,
    string CorrelationId,
    DeviceId DeviceId,
    string CommandType,
    ExecutionState State,
    bool Success,
    string? FailureReason,
    double? QueueTimeMs,
    double? ExecutionTimeMs,
    ExecutionOutput? Output,
    ExecutionAck? Ack,
    DateTimeOffset EnqueuedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset CompletedAt)
{
    /// <summary>
    /// Measured from EnqueuedAt rather than StartedAt, so it includes mailbox wait as well as
    /// execution. For example, enqueued at 0 ms, started at 40 ms and completed at 100 ms gives 100
    /// ms, not 60 ms.
    /// </summary>
    public double TotalTimeMs => (CompletedAt - EnqueuedAt).TotalMilliseconds;

    /// <summary>
    /// Builds a result for a command that never produced timing. Queue and execution times,
    /// StartedAt and Ack stay null, Output is ExecutionOutput.Empty rather than null, and
    /// CompletedAt is stamped at the moment of the call.
    /// </summary>
    public static DeviceCommandResult Failure(
        DeviceCommand command,
        ExecutionState state,
        string reason,
        DateTimeOffset enqueuedAt) =>
        new(
            ExecutionId: command.ExecutionId,
            CorrelationId: command.CorrelationId,
            DeviceId: command.DeviceId,
            CommandType: command.CommandType,
            State: state,
            Success: false,
            FailureReason: reason,
            QueueTimeMs: null,
            ExecutionTimeMs: null,
            Output: ExecutionOutput.Empty,
            Ack: null,
            EnqueuedAt: enqueuedAt,
            StartedAt: null,
            CompletedAt: DateTimeOffset.UtcNow);
}
