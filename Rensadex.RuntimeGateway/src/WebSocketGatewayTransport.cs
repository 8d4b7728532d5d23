/*
 * Implements the gateway transport over a client WebSocket, carrying one JSON-serialized
 * GatewayMessage per text message. ConnectAsync closes any earlier socket, opens a new one from
 * the factory and starts a background receive loop bound to that socket and its own cancellation
 * source. The loop reassembles fragmented messages, deserializes them and passes each to every
 * subscriber in turn. DisconnectAsync cancels the loop, closes the socket if it is open, waits for
 * the loop to finish, then disposes and clears the connection fields. Subscribers sit in a
 * concurrent dictionary, so handlers can be added or removed while the loop runs.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Rensadex.RuntimeGateway;

public sealed class WebSocketGatewayTransport : IRuntimeGatewayTransport, IAsyncDisposable
{
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Uri _endpoint;
    /// <summary>
    /// Called once per connect, because a ClientWebSocket cannot be connected again after use.
    /// </summary>
    private readonly Func<ClientWebSocket> _webSocketFactory;
    /// <summary>
    /// Keyed by a fresh Guid per Subscribe, so the same handler added twice is stored twice and
    /// called twice per frame.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Func<GatewayMessage, CancellationToken, Task>> _subscribers = new();
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveLoopCts;
    private Task? _receiveLoop;

    public WebSocketGatewayTransport(Uri endpoint, Func<ClientWebSocket>? webSocketFactory = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        _endpoint = endpoint;
        _webSocketFactory = webSocketFactory ?? (() => new ClientWebSocket());
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // A connection still open from before (a reconnect after a drop) is closed first.
        if (_socket is not null)
            await DisconnectAsync(cancellationToken).ConfigureAwait(false);

        // A socket that fails to connect is disposed and never stored, so the transport stays
        // disconnected.
        var socket = _webSocketFactory();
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
        _receiveLoopCts = new CancellationTokenSource();
        // The loop runs unawaited; its task is kept so DisconnectAsync can wait for it.
        _receiveLoop = ReceiveLoopAsync(socket, _receiveLoopCts.Token);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        _receiveLoopCts?.Cancel();

        // The close handshake is tried only on an open socket; an aborted or already closed one
        // goes straight to disposal.
        if (_socket is { State: WebSocketState.Open } socket)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Runtime shutdown.", cancellationToken)
                .ConfigureAwait(false);
        }

        if (_receiveLoop is not null)
        {
            try
            {
                // Awaited so the old loop has stopped before the socket is disposed; a loop that
                // ended on a network error ends here too, and the socket is still disposed.
                await _receiveLoop.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        // Clearing the fields makes SendAsync report not-connected and lets a later ConnectAsync
        // start from scratch.
        _socket?.Dispose();
        _socket = null;
        _receiveLoopCts?.Dispose();
        _receiveLoopCts = null;
        _receiveLoop = null;
    }

    public async Task SendAsync(GatewayMessage message, CancellationToken cancellationToken)
    {
        // After a drop or disconnect this throws InvalidOperationException, which the agent's
        // heartbeat and event paths turn into Offline.
        if (_socket is not { State: WebSocketState.Open } socket)
        {
            throw new InvalidOperationException("The Runtime Gateway transport is not connected.");
        }

        // Each GatewayMessage is sent whole as a single text message, so the receiver reassembles
        // nothing beyond WebSocket fragments.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, _jsonOptions);
        await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
            .ConfigureAwait(false);
    }

    public IDisposable Subscribe(Func<GatewayMessage, CancellationToken, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var id = Guid.NewGuid();
        _subscribers[id] = handler;
        // Removal is by id, so disposing one subscription removes only its own registration.
        return new Subscription(() => _subscribers.TryRemove(id, out _));
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Reads in 8192-byte chunks; a longer message takes several reads, appended to
        // messageBuffer until EndOfMessage.
        var buffer = new byte[8192];
        // Ends when cancelled or once the socket leaves the Open state.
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
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // A close frame from the server ends the loop; the socket is left for
                // DisconnectAsync to dispose.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                messageBuffer.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // A message that is not valid JSON throws here and ends the loop for this connection;
            // a literal null is skipped.
            var message = JsonSerializer.Deserialize<GatewayMessage>(
                Encoding.UTF8.GetString(messageBuffer.ToArray()),
                _jsonOptions);
            if (message is null)
            {
                continue;
            }

            // Handlers are awaited one after another, so a slow handler delays every later frame;
            // one that throws (on a malformed payload, say) loses that frame only.
            foreach (var subscriber in _subscribers.Values)
            {
                try
                {
                    await subscriber(message, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }
        }
    }

    /// <summary>
    /// Disposal is a disconnect that cannot be cancelled.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);

    private sealed class Subscription : IDisposable
    {
        private readonly Action _onDispose;
        /// <summary>
        /// Makes Dispose idempotent so the removal callback runs once.
        /// </summary>
        private bool _disposed;

        public Subscription(Action onDispose) => _onDispose = onDispose;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _onDispose();
        }
    }
}
