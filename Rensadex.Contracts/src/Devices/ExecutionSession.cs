/*
 * Tracks one device command from queue to a terminal state. The constructor copies the identifiers
 * from the command, and the Mark methods move State from Queued through Running while stamping
 * times. BuildResult snapshots the session into a DeviceCommandResult. Each transition applies
 * only from its allowed source states, so out-of-order or repeated calls are ignored.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public sealed class ExecutionSession
{
    public string ExecutionId { get; }
    public string CorrelationId { get; }
    public DeviceId DeviceId { get; }
    public string CommandType { get; }
    public DeviceCommand Command { get; }
    public DateTimeOffset EnqueuedAt { get; } = DateTimeOffset.UtcNow;
    public ExecutionState State { get; private set; } = ExecutionState.Queued;
    /// <summary>
    /// Only MarkRunning increments this, and it requires Queued, which nothing restores, so the
    /// count stays at 0 or 1.
    /// </summary>
    public int AttemptCount { get; private set; }
    public string? FailureReason { get; private set; }
    public DateTimeOffset? StartedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public ExecutionAck? Ack { get; private set; }

    // Milliseconds between enqueue and worker start
    public double? QueueTimeMs =>
        StartedAt.HasValue
            ? (StartedAt.Value - EnqueuedAt).TotalMilliseconds
            : null;

    // Milliseconds between start and terminal state
    public double? ExecutionTimeMs =>
        StartedAt.HasValue && CompletedAt.HasValue
            ? (CompletedAt.Value - StartedAt.Value).TotalMilliseconds
            : null;

    public ExecutionSession(DeviceCommand command)
    {
        Command = command;
        ExecutionId = command.ExecutionId;
        CorrelationId = command.CorrelationId;
        DeviceId = command.DeviceId;
        CommandType = command.CommandType;
    }

    /// <summary>
    /// Makes each check-then-set transition atomic when Mark calls race.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Sets StartedAt, which both timing properties need.
    /// </summary>
    public void MarkRunning()
    {
        lock (_lock)
        {
            if (State == ExecutionState.Queued)
            {
                State = ExecutionState.Running;
                StartedAt = DateTimeOffset.UtcNow;
                AttemptCount++;
            }
        }
    }

    /// <summary>
    /// Accepted in any state; a later ack replaces an earlier one.
    /// </summary>
    public void RecordAck(ExecutionAck ack)
    {
        lock (_lock) { Ack = ack; }
    }

    /// <summary>
    /// Only a running session can complete.
    /// </summary>
    public void MarkCompleted()
    {
        lock (_lock)
        {
            if (State == ExecutionState.Running)
            {
                State = ExecutionState.Completed;
                CompletedAt = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>
    /// Failing straight from Queued leaves StartedAt null, so ExecutionTimeMs stays null.
    /// </summary>
    public void MarkFailed(string reason)
    {
        lock (_lock)
        {
            if (State is ExecutionState.Queued or ExecutionState.Running)
            {
                State = ExecutionState.Failed;
                FailureReason = reason;
                CompletedAt = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>
    /// Unlike failure or cancellation, a timeout needs the session to be running.
    /// </summary>
    public void MarkTimeout()
    {
        lock (_lock)
        {
            if (State == ExecutionState.Running)
            {
                State = ExecutionState.Timeout;
                CompletedAt = DateTimeOffset.UtcNow;
            }
        }
    }

    public void MarkCancelled()
    {
        lock (_lock)
        {
            if (State is ExecutionState.Queued or ExecutionState.Running)
            {
                State = ExecutionState.Cancelled;
                CompletedAt = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>
    /// Success is true only for Completed. For a session not yet terminal, the current time stands
    /// in for the completion time. Example: enqueued at 0 ms, started at 40 ms, completed at 140 ms
    /// gives a queue time of 40 and an execution time of 100.
    /// </summary>
    public DeviceCommandResult BuildResult(ExecutionOutput output) =>
        new(ExecutionId, CorrelationId, DeviceId, CommandType,
            State, State == ExecutionState.Completed, FailureReason,
            QueueTimeMs, ExecutionTimeMs,
            output, Ack,
            EnqueuedAt,
            StartedAt,
            CompletedAt ?? DateTimeOffset.UtcNow);
}
