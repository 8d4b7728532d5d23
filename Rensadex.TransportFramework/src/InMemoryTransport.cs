using System.Collections.Concurrent;
using Rensadex.Contracts.Transports;

namespace Rensadex.TransportFramework;

/// <summary>
/// A fully functional <see cref="ITransport"/> implementation that requires no
/// network connection. Intended for unit testing and local development —
/// inject it into integration tests to observe what the bus publishes/receives
/// without involving a real message broker.
///
/// <para><b>Usage:</b>
/// After wiring, call <see cref="ReceiveAsync"/> to directly push an
/// inbound message into the handler pipeline, and inspect
/// <see cref="SentMessages"/> to assert outbound messages.
/// </para>
/// </summary>
public sealed class InMemoryTransport(string protocol = "InMemory") : ManagedTransport(protocol)
{
    /// <summary>
    /// Records every message handed to OnSendAsync; grows without bound, so it is meant for short
    /// test lifetimes.
    /// </summary>
    private readonly List<TransportMessage> _sent     = [];
    private readonly object                 _sentLock = new();

    /// <summary>
    /// Pushes an inbound message directly into the transport handler pipeline,
    /// exactly as a real transport would after receiving a wire frame.
    /// </summary>
    public Task ReceiveAsync(TransportMessage message, CancellationToken cancellationToken)
        => DispatchReceivedAsync(message, cancellationToken);

    /// <summary>All messages that have been passed to <see cref="SendAsync"/>, in order.</summary>
    public IReadOnlyList<TransportMessage> SentMessages
    {
        get
        {
            // Returns a snapshot copy under the lock, so callers can enumerate it while other
            // threads keep sending.
            lock (_sentLock) return [.. _sent];
        }
    }

    /// <summary>
    /// Connecting and disconnecting have no work to do; the base class still drives the state
    /// transitions and events.
    /// </summary>
    protected override Task OnConnectAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    protected override Task OnDisconnectAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Appends in call order under the lock; concurrent senders are recorded in whichever order
    /// they acquire it.
    /// </summary>
    protected override Task OnSendAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        lock (_sentLock)
        {
            _sent.Add(message);
        }

        return Task.CompletedTask;
    }
}
