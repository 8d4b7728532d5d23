/*
 * Carries raw datagrams over UDP as a ManagedTransport, with no OSC encoding or decoding here.
 * Connecting binds a UdpClient to the listen port and starts a background receive loop. Sends go
 * to the fixed destination endpoint. Each received datagram is passed to the base class's
 * dispatch, with the sender's endpoint as text. The client, the cancellation source and the loop
 * task are created together on connect and cleared together on disconnect.
 */
using System.Net;
using System.Net.Sockets;
using Rensadex.Contracts.Transports;
using Rensadex.TransportFramework;

namespace Rensadex.Transport.OSC;

public sealed class OscUdpTransport : ManagedTransport
{
    private readonly IPEndPoint _destination;
    private readonly int _listenPort;
    private UdpClient? _client;
    private CancellationTokenSource? _receiveLoopCts;
    private Task? _receiveLoop;

    public OscUdpTransport(IPEndPoint destination, int listenPort)
        : base("OSC")
    {
        ArgumentNullException.ThrowIfNull(destination);
        _destination = destination;
        _listenPort = listenPort;
    }

    protected override Task OnConnectAsync(CancellationToken cancellationToken)
    {
        _client = new UdpClient(_listenPort);
        _receiveLoopCts = new CancellationTokenSource();
        // The loop task is started without being awaited, so connect returns at once;
        // OnDisconnectAsync awaits it later.
        _receiveLoop = ReceiveLoopAsync(_client, _receiveLoopCts.Token);
        return Task.CompletedTask;
    }

    protected override async Task OnDisconnectAsync(CancellationToken cancellationToken)
    {
        // Cancelling and closing the socket first makes the pending ReceiveAsync end, so the await
        // below can complete.
        _receiveLoopCts?.Cancel();
        _client?.Close();

        if (_receiveLoop is not null)
        {
            try
            {
                // Waits for the loop to finish before disposing; a loop that ended on a socket error
                // ends here too, and the transport still closes.
                await _receiveLoop.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        _client?.Dispose();
        // Clearing the client makes OnSendAsync treat the transport as disconnected until the next
        // connect.
        _client = null;
        _receiveLoopCts?.Dispose();
        _receiveLoopCts = null;
        _receiveLoop = null;
    }

    protected override async Task OnSendAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        if (_client is null)
        {
            throw new InvalidOperationException("The OSC transport is not connected.");
        }

        // The payload is copied into an array because this SendAsync overload takes a byte array
        // and a length.
        var payload = message.Payload.ToArray();
        await _client.SendAsync(payload, payload.Length, _destination).ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(UdpClient client, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                // Exceptions raised after cancellation, such as from the closed socket, end the
                // loop quietly. Any other exception leaves the loop and faults its task, and
                // OnDisconnectAsync swallows that fault.
                result = await client.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Every datagram gets Normal priority, and the sender's address and port become its
            // source text.
            var message = new TransportMessage(
                result.Buffer,
                TransportPriority.Normal,
                result.RemoteEndPoint.ToString());
            // Awaiting each dispatch before the next receive means datagrams reach handlers one at
            // a time, in arrival order; a handler that throws loses that datagram only.
            try
            {
                await base.DispatchReceivedAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }
    }
}
