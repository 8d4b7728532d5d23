using System.Net.WebSockets;
using Rensadex.Contracts.Transports;
using Rensadex.TransportFramework;

namespace Rensadex.Transport.WebSocket;

/// <summary>
/// Client WebSocket transport: each outgoing message is sent as one text frame, and each
/// incoming message (put back together from its frames) is dispatched to the subscribers.
/// </summary>
public sealed class WebSocketTransport : ManagedTransport, ITransport
{
    private readonly Uri _endpoint;
    private readonly object _gate = new();
    private bool _subscribed;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveLoopCts;
    private Task? _receiveLoop;

    public WebSocketTransport(Uri endpoint)
        : base("WebSocket")
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        _endpoint = endpoint;
    }

    protected override async Task OnConnectAsync(CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(_endpoint, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        StartReceiving();
    }

    /// <summary>
    /// Reading starts with the first subscriber, so a message the server sends right after the
    /// connect (obs-websocket's Hello) waits for a handshake that subscribes after connecting.
    /// </summary>
    public new IDisposable Subscribe(Func<TransportMessage, CancellationToken, Task> handler)
    {
        var subscription = base.Subscribe(handler);
        lock (_gate) _subscribed = true;
        StartReceiving();
        return subscription;
    }

    private void StartReceiving()
    {
        lock (_gate)
        {
            if (!_subscribed || _socket is null || _receiveLoop is not null)
                return;
            _receiveLoopCts = new CancellationTokenSource();
            // Not awaited: the loop runs in the background until OnDisconnectAsync cancels it or
            // the server closes the connection.
            _receiveLoop = ReceiveLoopAsync(_socket, _receiveLoopCts.Token);
        }
    }

    protected override async Task OnDisconnectAsync(CancellationToken cancellationToken)
    {
        _receiveLoopCts?.Cancel();

        if (_socket is { State: WebSocketState.Open or WebSocketState.CloseReceived } socket)
        {
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing.", cancellationToken).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
            }
        }

        if (_receiveLoop is not null)
        {
            try
            {
                await _receiveLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _socket?.Dispose();
        _socket = null;
        _receiveLoopCts?.Dispose();
        _receiveLoopCts = null;
        _receiveLoop = null;
    }

    protected override async Task OnSendAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        if (_socket is not { State: WebSocketState.Open } socket)
        {
            throw new InvalidOperationException("The WebSocket transport is not connected.");
        }

        await socket.SendAsync(message.Payload, WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            using var messageBuffer = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                try
                {
                    result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested || socket.State != WebSocketState.Open)
                {
                    return;
                }

                // The server closed the connection (OBS does so on a failed Identify); nothing is
                // dispatched for it.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                messageBuffer.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            var message = new TransportMessage(messageBuffer.ToArray(), TransportPriority.Normal, _endpoint.ToString());
            // A handler that throws loses that message only, as on the OSC transport.
            try
            {
                await DispatchReceivedAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }
    }
}
