/*
 * Runs device commands asynchronously. ExecuteAsync validates a command, registers a
 * TaskCompletionSource under its ExecutionId in a shared map, enqueues an ExecutionSession and
 * then awaits that source. The loop started by StartAsync dequeues each session and runs
 * RunSessionAsync on its own task. RunSessionAsync picks a handler by the device's resolved driver
 * id, runs it under a per-command timeout, updates DriverSession metrics, appends to the event log
 * and publishes events. Last, it removes and completes the caller's source. Commands enqueued
 * before StartAsync wait in the queue until the loop runs.
 */
using System.Collections.Concurrent;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.DeviceRegistry;

/// <summary>
/// Asynchronous execution engine for device commands.
///
/// Accepts a <see cref="DeviceCommand"/>, enqueues it, dispatches it to the
/// appropriate <see cref="IDeviceCommandHandler"/> on a Task.Run thread, tracks
/// the <see cref="ExecutionSession"/> lifecycle, and publishes
/// <see cref="ExecutionEvent"/> records as the command progresses.
/// A running command ends as completed, timed out, failed or cancelled.
/// </summary>
public sealed class ExecutionEngine : IRuntimeSubsystem
{
    private readonly IDeviceRegistry _registry;
    private readonly DriverSessionManager _sessionManager;
    private readonly ConnectionProfileStore _profileStore;
    private readonly CommandCatalog _catalog;
    private readonly ExecutionQueue _queue;
    private readonly SessionEventLog _eventLog;
    private readonly IReadOnlyDictionary<string, IDeviceCommandHandler> _handlersByDriver;
    private readonly TimeSpan _defaultTimeout;
    /// <summary>
    /// Keyed by ExecutionId and shared by callers, worker tasks and StopAsync; whichever of them
    /// removes an entry first decides how that caller's task ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<DeviceCommandResult>> _pendingResults = new();
    /// <summary>
    /// Created by StartAsync; cancelling it ends the dequeue loop and, through the linked
    /// per-command sources, signals running handlers.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Held so StopAsync can wait for the loop to finish.
    /// </summary>
    private Task? _loop;

    public string SubsystemId => "execution-engine";

    public event EventHandler<ExecutionEventArgs>? ExecutionEventPublished;

    public ExecutionEngine(
        IDeviceRegistry registry,
        DriverSessionManager sessionManager,
        ConnectionProfileStore profileStore,
        CommandCatalog catalog,
        ExecutionQueue queue,
        SessionEventLog eventLog,
        IEnumerable<IDeviceCommandHandler> handlers,
        TimeSpan? defaultTimeout = null)
    {
        _registry = registry;
        _sessionManager = sessionManager;
        _profileStore = profileStore;
        _catalog = catalog;
        _queue = queue;
        _eventLog = eventLog;
        // Keys are DriverId.Value strings compared case-sensitively; two handlers with the same
        // driver id make ToDictionary throw, so construction fails.
        _handlersByDriver = handlers.ToDictionary(h => h.DriverId.Value);
        // Per-command timeout, 10 seconds when none is given.
        _defaultTimeout = defaultTimeout ?? TimeSpan.FromSeconds(10);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = new CancellationTokenSource();
        // Not awaited: the loop keeps running in the background until the token is cancelled.
        _loop = ProcessQueueAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is not null)
        {
            // Cancelling first stops the dequeue loop and signals running handlers. The loop then
            // ends with an OperationCanceledException from the cancelled read, which the catch
            // absorbs. The wait is capped at 5 seconds.
            await _cts.CancelAsync();
            if (_loop is not null)
                try { await _loop.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken); } catch (OperationCanceledException) { }
        }

        // Commands the engine will not run now are cancelled, so their callers do not wait for ever.
        foreach (var executionId in _pendingResults.Keys)
            if (_pendingResults.TryRemove(executionId, out var pending))
                pending.TrySetCanceled();
    }

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    /// <summary>
    /// Submits a <see cref="DeviceCommand"/> for execution.
    /// Returns a <see cref="Task"/> that completes when the command finishes.
    /// </summary>
    public async Task<DeviceCommandResult> ExecuteAsync(
        DeviceCommand command,
        CancellationToken cancellationToken = default)
    {
        // Used as the enqueue time in the started event and as the start time of early failure
        // results.
        var startedAt = DateTimeOffset.UtcNow;

        // Basic synchronous validation before enqueuing.
        var validationError = Validate(command);
        // A command that fails validation is never queued and publishes no event; the caller gets
        // a Failed result at once.
        if (validationError is not null)
            return DeviceCommandResult.Failure(command, ExecutionState.Failed, validationError, startedAt);

        var session = new ExecutionSession(command);
        // RunContinuationsAsynchronously stops completion of the source from running the awaiting
        // caller's code inline on the worker thread.
        var tcs = new TaskCompletionSource<DeviceCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before enqueuing so the entry exists before any worker can look it up; a
        // second command with the same ExecutionId replaces the earlier entry.
        _pendingResults[command.ExecutionId] = tcs;

        _queue.Enqueue(session);
        // Published after enqueuing, so a worker on another thread may already have published
        // ExecutionRunning for this command.
        Publish(new ExecutionStarted { ExecutionId = command.ExecutionId, CorrelationId = command.CorrelationId, DeviceId = command.DeviceId, CommandType = command.CommandType, EnqueuedAt = startedAt });

        try
        {
            // Caller cancellation only ends this wait. The session stays queued and
            // RunSessionAsync is still invoked for it later, but its result then finds no entry to
            // resolve.
            return await tcs.Task.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            session.MarkCancelled();
            _pendingResults.TryRemove(command.ExecutionId, out _);
            Publish(new ExecutionCancelled { ExecutionId = command.ExecutionId, CorrelationId = command.CorrelationId, DeviceId = command.DeviceId, CommandType = command.CommandType });
            return DeviceCommandResult.Failure(command, ExecutionState.Cancelled, "Cancelled by caller.", startedAt);
        }
    }

    // -------------------------------------------------------------------------
    // Queue processor
    // -------------------------------------------------------------------------

    private async Task ProcessQueueAsync(CancellationToken token)
    {
        // Ends by throwing when the engine token is cancelled, or normally once the queue's writer
        // is completed and the backlog drained.
        await foreach (var session in _queue.DequeueAllAsync(token))
        {
            // Each session runs on its own task and is not awaited, so commands run concurrently,
            // even for the same device, and the loop keeps dequeuing. A dequeued session always
            // runs, and one that throws (a subscriber or the event log) hands its error to the caller.
            _ = Task.Run(async () =>
            {
                // The engine token, not the caller's, is passed, so a caller's cancellation does
                // not stop the handler.
                try { await RunSessionAsync(session, token).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    if (_pendingResults.TryRemove(session.Command.ExecutionId, out var pending))
                        pending.TrySetException(ex);
                }
            });
        }
    }

    private async Task RunSessionAsync(ExecutionSession session, CancellationToken engineToken)
    {
        var command = session.Command;
        session.MarkRunning();
        Publish(new ExecutionRunning { ExecutionId = command.ExecutionId, CorrelationId = command.CorrelationId, DeviceId = command.DeviceId, CommandType = command.CommandType });

        var device = _registry.TryGet(command.DeviceId);
        // A device no longer in the registry gets a placeholder id, so the handler lookup below
        // succeeds only if a handler was registered under that id.
        var driverId = device?.ResolvedDriverId ?? new DriverId("unknown");
        var profile = _profileStore.Get(command.DeviceId);
        var driverSession = _sessionManager.GetSession(command.DeviceId);

        var executionOutput = ExecutionOutput.Empty;
        string? handlerError = null;

        // The profile is checked first, so a device with neither a profile nor a handler reports
        // the missing profile.
        if (profile is null || !_handlersByDriver.TryGetValue(driverId.Value, out var handler))
        {
            handlerError = profile is null
                ? "No connection profile found for this device."
                : $"No command handler registered for driver '{driverId.Value}'.";
            session.MarkFailed(handlerError);
        }
        else
        {
            try
            {
                // The linked source fires on engine shutdown or after _defaultTimeout, whichever
                // comes first; the catch below tells them apart by checking the engine token.
                using var perCommandCts = CancellationTokenSource.CreateLinkedTokenSource(engineToken);
                perCommandCts.CancelAfter(_defaultTimeout);

                executionOutput = await handler.ExecuteAsync(session, command, profile, perCommandCts.Token).ConfigureAwait(false);

                // Check ack requirement
                var cmdDef = _catalog.GetManifest(driverId)?.FindCommand(command.CommandType);
                // An acknowledgement is recorded only when the driver's manifest is found and
                // marks this command type as needing one; the handler's raw response becomes the
                // ack payload.
                if (cmdDef?.RequiresAcknowledgement == true)
                {
                    var ack = new ExecutionAck(command.ExecutionId, command.DeviceId, true, executionOutput.RawResponse, DateTimeOffset.UtcNow);
                    session.RecordAck(ack);
                    // Ack latency runs from session start to now: a session started 250 ms before
                    // the ack records 250, and a null StartedAt records 0.
                    var ackMs = (ack.AcknowledgedAt - (session.StartedAt ?? ack.AcknowledgedAt)).TotalMilliseconds;
                    driverSession?.RecordAckReceived(ackMs);
                    Publish(new ExecutionAckReceived { ExecutionId = command.ExecutionId, CorrelationId = command.CorrelationId, DeviceId = command.DeviceId, CommandType = command.CommandType, Ack = ack });
                }

                session.MarkCompleted();
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException while the engine token is not cancelled counts as
                // a timeout, including one a handler throws for its own reasons.
                if (engineToken.IsCancellationRequested)
                {
                    session.MarkCancelled();
                }
                else
                {
                    session.MarkTimeout();
                    driverSession?.RecordCommandTimedOut();
                    Publish(new ExecutionTimedOut { ExecutionId = command.ExecutionId, CorrelationId = command.CorrelationId, DeviceId = command.DeviceId, CommandType = command.CommandType });
                }
                handlerError = session.State == ExecutionState.Cancelled ? "Cancelled." : "Execution timed out.";
            }
            catch (Exception ex)
            {
                // Any other handler exception becomes a Failed result carrying its message, rather
                // than reaching the caller as an exception.
                handlerError = $"Handler error: {ex.Message}";
                session.MarkFailed(handlerError);
            }
        }

        // The result comes from the session's recorded state, with the handler output, or Empty
        // when the handler did not run or threw.
        var result = session.BuildResult(executionOutput);

        // Update session metrics on the DriverSession.
        if (driverSession is not null)
        {
            // Dispatch is counted for every outcome, including early failures, with queue time 0
            // when none was recorded. A timeout matches none of the branches below, since it was
            // already counted in the catch.
            driverSession.RecordCommandDispatched(session.QueueTimeMs ?? 0);
            if (result.Success && session.ExecutionTimeMs.HasValue)
                driverSession.RecordCommandCompleted(session.ExecutionTimeMs.Value);
            else if (session.State == ExecutionState.Failed)
                driverSession.RecordCommandFailed();
            else if (session.State == ExecutionState.Cancelled)
                driverSession.RecordCommandCancelled();
        }

        // Logged before events are published and before the caller's task is resolved.
        LogExecutionEvent(result);

        // Timed-out and cancelled results publish nothing here: a timeout already published
        // ExecutionTimedOut, and a cancellation publishes no event from this method.
        if (result.Success)
        {
            Publish(new ExecutionCompleted { ExecutionId = command.ExecutionId, CorrelationId = command.CorrelationId, DeviceId = command.DeviceId, CommandType = command.CommandType, Result = result });
        }
        else if (session.State == ExecutionState.Failed)
        {
            Publish(new ExecutionFailed { ExecutionId = command.ExecutionId, CorrelationId = command.CorrelationId, DeviceId = command.DeviceId, CommandType = command.CommandType, Reason = result.FailureReason ?? "Unknown failure.", State = result.State });
        }

        // Resolve the caller's Task.
        if (_pendingResults.TryRemove(command.ExecutionId, out var tcs))
            tcs.TrySetResult(result);
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private string? Validate(DeviceCommand command)
    {
        // Checks run in order: registered device, live driver session, session not Draining or
        // Faulted, command supported. The first failing check's message is returned, and null
        // means the command is valid.
        var device = _registry.TryGet(command.DeviceId);
        if (device is null) return $"Device '{command.DeviceId.Value}' not found in registry.";

        var session = _sessionManager.GetSession(command.DeviceId);
        if (session is null) return $"Device '{command.DeviceId.Value}' has no active session. It must be Operational.";
        if (session.State is SessionState.Draining or SessionState.Faulted)
            return $"Device session is in state '{session.State}' — cannot execute commands.";

        // Check command is supported by the driver.
        if (device.ResolvedDriverId is { } driverId)
        {
            // A driver with no manifest in the catalog is not checked, so any command type passes;
            // a device with no resolved driver skips the check too.
            var manifest = _catalog.GetManifest(driverId);
            if (manifest is not null && !manifest.Supports(command.CommandType))
                return $"Command '{command.CommandType}' is not supported by driver '{driverId.Value}'.";
        }

        return null;
    }

    /// <summary>
    /// Invokes subscribers synchronously on the calling thread, so a throwing subscriber propagates
    /// into whichever method called Publish.
    /// </summary>
    private void Publish(ExecutionEvent evt) =>
        ExecutionEventPublished?.Invoke(this, new ExecutionEventArgs(evt));

    private void LogExecutionEvent(DeviceCommandResult result)
    {
        // Success is Info and Timeout is Warning; any other failure state is Error.
        var severity = result.Success ? SessionEventSeverity.Info
            : result.State == ExecutionState.Timeout ? SessionEventSeverity.Warning
            : SessionEventSeverity.Error;

        // F0 rounds the time to whole milliseconds, so 123.6 prints as 124; failures show the
        // lower-cased state, such as 'timeout', followed by the reason.
        var message = result.Success
            ? $"Command '{result.CommandType}' completed in {result.ExecutionTimeMs:F0} ms."
            : $"Command '{result.CommandType}' {result.State.ToString().ToLower()}: {result.FailureReason}";

        _eventLog.Append(SessionEventEntry.Create(
            result.DeviceId,
            SessionEventCategory.Execution,
            severity,
            message,
            result.CorrelationId,
            new Dictionary<string, object?>
            {
                ["executionId"] = result.ExecutionId,
                ["commandType"] = result.CommandType,
                ["state"] = result.State.ToString(),
                ["queueTimeMs"] = result.QueueTimeMs,
                ["executionTimeMs"] = result.ExecutionTimeMs
            }));
    }
}

/// <summary>
/// Carries one ExecutionEvent to ExecutionEventPublished subscribers.
/// </summary>
public sealed class ExecutionEventArgs(ExecutionEvent executionEvent) : EventArgs
{
    public ExecutionEvent Event { get; } = executionEvent;
}
