/*
 * Event records for the stages of a device command execution. A shared base carries the execution,
 * correlation, device and command identifiers and a timestamp. Each subtype adds only what its
 * stage needs: the enqueue time, the final result, a failure reason with state, or an
 * acknowledgement.
 */
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Devices;

public abstract record ExecutionEvent
{
    public required string ExecutionId { get; init; }
    public required string CorrelationId { get; init; }
    public required DeviceId DeviceId { get; init; }
    public required string CommandType { get; init; }
    /// <summary>
    /// Defaults to the UTC time at construction unless an initializer sets it.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record ExecutionStarted : ExecutionEvent
{
    public required DateTimeOffset EnqueuedAt { get; init; }
}

public sealed record ExecutionRunning : ExecutionEvent;

public sealed record ExecutionCompleted : ExecutionEvent
{
    public required DeviceCommandResult Result { get; init; }
}

public sealed record ExecutionFailed : ExecutionEvent
{
    public required string Reason { get; init; }
    public required ExecutionState State { get; init; }
}

public sealed record ExecutionTimedOut : ExecutionEvent;

public sealed record ExecutionCancelled : ExecutionEvent;

public sealed record ExecutionAckReceived : ExecutionEvent
{
    public required ExecutionAck Ack { get; init; }
}
