/*
 * Tracks a connection state and fans received messages out to subscribers, leaving subclasses to
 * supply only the connect, disconnect and send hooks. Connect, disconnect and reconnect run one at
 * a time behind a one-slot semaphore, and each state change goes through TransitionTo, which
 * raises ConnectionStateChanged. SendAsync connects first if needed, then hands the message to
 * OnSendAsync. Subscribers are stored under a fresh Guid, and the handle returned by Subscribe
 * removes that entry. Subclasses call DispatchReceivedAsync to start every current handler and
 * await them together, while DisposeAsync disconnects and moves the state to Closed.
 */
using System.Collections.Concurrent;
using Rensadex.Contracts.Transports;

namespace Rensadex.TransportFramework;

/// <summary>
/// Base class for all <see cref="ITransport"/> implementations.
/// Handles connection-state lifecycle and multi-subscriber dispatch so concrete
/// transport adapters (In-Memory, etc.) only need to implement the
/// protocol-specific connect / disconnect / send primitives.
/// </summary>
public abstract class ManagedTransport : ITransport, IAsyncDisposable
{
    /// <summary>
    /// Keying by a new Guid per call lets the same delegate be registered twice and each
    /// registration be removed on its own, while Subscribe, removal and dispatch may run on
    /// different threads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Func<TransportMessage, CancellationToken, Task>> _subscribers = new();
    /// <summary>
    /// Allows one holder at a time, so the hooks of two lifecycle calls never overlap; SendAsync
    /// and DispatchReceivedAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);

    protected ManagedTransport(string protocol)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protocol);
        Protocol = protocol;
    }

    public string Protocol { get; }

    public TransportConnectionState ConnectionState { get; private set; } = TransportConnectionState.Disconnected;

    public event EventHandler<TransportConnectionStateChangedEventArgs>? ConnectionStateChanged;

    protected abstract Task OnConnectAsync(CancellationToken cancellationToken);

    protected abstract Task OnDisconnectAsync(CancellationToken cancellationToken);

    protected abstract Task OnSendAsync(TransportMessage message, CancellationToken cancellationToken);

    // ------------------------------------------------------------------ //
    //  Connect / Disconnect / Reconnect                                   //
    // ------------------------------------------------------------------ //

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A caller that waited on the lock while another connected sees Connected here and
            // returns, so OnConnectAsync runs once.
            if (ConnectionState is TransportConnectionState.Connected or TransportConnectionState.Closed)
                return;

            TransitionTo(TransportConnectionState.Connecting);
            // If this throws, the Connected transition is skipped and the state stays Connecting,
            // while finally still releases the lock.
            await OnConnectAsync(cancellationToken).ConfigureAwait(false);
            TransitionTo(TransportConnectionState.Connected);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // From Connecting or Reconnecting, for example after a failed hook, OnDisconnectAsync
            // still runs.
            if (ConnectionState is TransportConnectionState.Disconnected or TransportConnectionState.Closed)
                return;

            await OnDisconnectAsync(cancellationToken).ConfigureAwait(false);
            TransitionTo(TransportConnectionState.Disconnected);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // From Disconnected, Reconnecting or Closed there is nothing to tear down, and no
            // Disconnected transition is raised in between, so listeners see for example Connected
            // then Reconnecting.
            if (ConnectionState is TransportConnectionState.Connecting or TransportConnectionState.Connected)
                await OnDisconnectAsync(cancellationToken).ConfigureAwait(false);

            TransitionTo(TransportConnectionState.Reconnecting);
            await OnConnectAsync(cancellationToken).ConfigureAwait(false);
            TransitionTo(TransportConnectionState.Connected);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task SendAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);

        // This check is outside the lock, but ConnectAsync checks again under it, so several
        // concurrent first sends trigger one OnConnectAsync.
        if (ConnectionState != TransportConnectionState.Connected)
            await ConnectAsync(cancellationToken).ConfigureAwait(false);

        await OnSendAsync(message, cancellationToken).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ //
    //  Subscription                                                        //
    // ------------------------------------------------------------------ //

    public IDisposable Subscribe(Func<TransportMessage, CancellationToken, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var id = Guid.NewGuid();
        _subscribers[id] = handler;
        // TryRemove on a key that is already gone just returns false.
        return new Subscription(() => _subscribers.TryRemove(id, out _));
    }

    // ------------------------------------------------------------------ //
    //  Dispatch helper (called by concrete implementations on receive)     //
    // ------------------------------------------------------------------ //

    protected async Task DispatchReceivedAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        // Values is a snapshot, so handlers added or removed while dispatch runs do not change
        // this round.
        var handlers = _subscribers.Values;
        if (handlers.Count == 0) return;

        var tasks = new List<Task>(handlers.Count);
        // Each handler runs synchronously up to its first await, in dictionary order rather than
        // subscription order, and a handler that throws before returning a task ends the loop.
        foreach (var h in handlers)
            tasks.Add(h(message, cancellationToken));

        // Waits for every started handler; if any fail, awaiting rethrows the first failure.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ //
    //  Disposal                                                            //
    // ------------------------------------------------------------------ //

    public virtual async ValueTask DisposeAsync()
    {
        // Runs the disconnect hook with no cancellation and without taking the connection lock.
        if (ConnectionState is not (TransportConnectionState.Disconnected or TransportConnectionState.Closed))
            await OnDisconnectAsync(CancellationToken.None).ConfigureAwait(false);

        // Raised again on repeated disposal, giving a Closed-to-Closed notification.
        TransitionTo(TransportConnectionState.Closed);
        _connectionLock.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The property is set before the event fires, so handlers read the new state; the event runs
    /// on the caller's thread, inside the lock for lifecycle calls.
    /// </summary>
    private void TransitionTo(TransportConnectionState newState)
    {
        var previous = ConnectionState;
        ConnectionState = newState;
        ConnectionStateChanged?.Invoke(this, new TransportConnectionStateChangedEventArgs(previous, newState));
    }

    /// <summary>
    /// Every Dispose call after the first does nothing, so the removal callback runs once.
    /// </summary>
    private sealed class Subscription(Action onDispose) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            onDispose();
        }
    }
}
