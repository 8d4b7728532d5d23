/*
 * Bridges a local runtime to a remote control plane over an IRuntimeGatewayTransport. ConnectAsync
 * opens the transport, subscribes once to incoming frames and to the local event bus, then sends
 * an Authenticate frame carrying the runtime token. Incoming ExecuteCommand frames go either to
 * the optional local executor, whose response is sent back, or onto the local command bus, while
 * local domain events are forwarded only while Online. A lock-guarded state tracks the link; once
 * Revoked is set it is never left, so later connects throw. A failed heartbeat or event send drops
 * the state to Offline.
 */
using System.Text.Json;
using Rensadex.Contracts.Events;
using Rensadex.Contracts.Messaging;
using Rensadex.RuntimeGateway.ControlPlane;

namespace Rensadex.RuntimeGateway;

public sealed class RuntimeGatewayAgent : IAsyncDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, which is why
    /// OnFrameReceivedAsync probes the lowercase keys "method" and "path".
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IRuntimeGatewayTransport _transport;
    private readonly ICommandBus _localCommandBus;
    private readonly IEventBus _localEventBus;
    private readonly string _runtimeToken;
    private readonly ILocalRuntimeExecutor? _localExecutor;
    /// <summary>
    /// Both subscriptions are created on the first successful connect, kept across reconnects by
    /// ??=, and cleared only by DisconnectInternalAsync.
    /// </summary>
    private IDisposable? _transportSubscription;
    private IDisposable? _eventBusSubscription;
    /// <summary>
    /// Read and written only under _stateLock; stays Registered until the first connect.
    /// </summary>
    private GatewayConnectionState _state = GatewayConnectionState.Registered;
    private readonly object _stateLock = new();

    public RuntimeGatewayAgent(
        IRuntimeGatewayTransport transport,
        ICommandBus localCommandBus,
        IEventBus localEventBus,
        string runtimeToken,
        ILocalRuntimeExecutor? localExecutor = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(localCommandBus);
        ArgumentNullException.ThrowIfNull(localEventBus);
        // The token is sent as-is in the Authenticate frame, so an empty or blank one is refused
        // up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeToken);

        _transport = transport;
        _localCommandBus = localCommandBus;
        _localEventBus = localEventBus;
        _runtimeToken = runtimeToken;
        _localExecutor = localExecutor;
    }

    public GatewayConnectionState State
    {
        get { lock (_stateLock) return _state; }
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Checked before the transport is touched, so a revoked agent never opens a new link.
        if (State == GatewayConnectionState.Revoked)
        {
            throw new InvalidOperationException("This Runtime's Gateway Token has been revoked; it cannot reconnect.");
        }

        SetState(GatewayConnectionState.Connecting);
        try
        {
            await _transport.ConnectAsync(cancellationToken).ConfigureAwait(false);
            // The ??= guard keeps a reconnect from registering a second handler, which would
            // process every frame and event twice.
            _transportSubscription ??= _transport.Subscribe(OnFrameReceivedAsync);
            _eventBusSubscription ??= _localEventBus.Subscribe(OnLocalEventAsync);

            // No reply to authentication is awaited; the state becomes Online as soon as this send
            // completes.
            await _transport.SendAsync(
                new GatewayMessage(
                    GatewayMessageKind.Authenticate,
                    JsonSerializer.Serialize(new { Token = _runtimeToken }, _jsonOptions)),
                cancellationToken).ConfigureAwait(false);

            // RevokeAsync can run while the awaits above are pending, and SetState never
            // overwrites Revoked, so this check sees it.
            if (State == GatewayConnectionState.Revoked)
            {
                // Revoked while connecting: the link this connect opened is closed again.
                await DisconnectInternalAsync(CancellationToken.None).ConfigureAwait(false);
                throw new InvalidOperationException("This Runtime's Gateway Token has been revoked; it cannot reconnect.");
            }
            SetState(GatewayConnectionState.Online);
        }
        catch
        {
            // Every failure, the revoked case included, lands here; SetState ignores Offline when
            // the state is already Revoked.
            SetState(GatewayConnectionState.Offline);
            throw;
        }
    }

    /// <summary>
    /// ConnectAsync already reuses existing subscriptions, so a reconnect needs no extra steps.
    /// </summary>
    public Task ReconnectAsync(CancellationToken cancellationToken) => ConnectAsync(cancellationToken);

    public async Task SendHeartbeatAsync(CancellationToken cancellationToken)
    {
        // Heartbeats are refused in every state but Online, including Connecting.
        if (State != GatewayConnectionState.Online)
        {
            throw new InvalidOperationException($"Cannot send a heartbeat while the Gateway is in state '{State}'.");
        }

        try
        {
            await _transport.SendAsync(
                new GatewayMessage(
                    GatewayMessageKind.Heartbeat,
                    JsonSerializer.Serialize(new { Timestamp = DateTimeOffset.UtcNow }, _jsonOptions)),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Marking Offline stops event forwarding and response sending until a successful
            // reconnect.
            SetState(GatewayConnectionState.Offline);
            throw;
        }
    }

    public async Task RevokeAsync(CancellationToken cancellationToken)
    {
        // Revoked is set before disconnecting so concurrent handlers and a pending ConnectAsync
        // see it at once.
        SetState(GatewayConnectionState.Revoked);
        await DisconnectInternalAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only ExecuteCommand frames are acted on; all other kinds are dropped. Invalid JSON throws;
    /// the transport drops that frame and goes on receiving.
    /// </summary>
    private async Task OnFrameReceivedAsync(GatewayMessage message, CancellationToken cancellationToken)
    {
        if (message.Kind != GatewayMessageKind.ExecuteCommand)
        {
            return;
        }

        // The payload is parsed here only to inspect its top-level keys, compared
        // case-sensitively, and is deserialized again below into the chosen type.
        using var document = JsonDocument.Parse(message.Payload);

        // Only frames with method/path are routed through the management executor;
        // everything else is treated as a regular command and published onto the
        // local command bus.
        if (document.RootElement.TryGetProperty("method", out _) &&
            document.RootElement.TryGetProperty("path", out _))
        {
            var request = JsonSerializer.Deserialize<GatewayRequest>(message.Payload, _jsonOptions);
            if (request is not null)
            {
                await HandleGatewayRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        var commandEnvelope = JsonSerializer.Deserialize<CommandEnvelope>(message.Payload, _jsonOptions);
        if (commandEnvelope is not null)
        {
            await _localCommandBus.PublishAsync(commandEnvelope, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task HandleGatewayRequestAsync(GatewayRequest request, CancellationToken cancellationToken)
    {
        // Without an executor the request is still answered, with status 501 and no body, under
        // its correlation id.
        var response = _localExecutor is null
            ? new Rensadex.RuntimeGateway.ControlPlane.GatewayResponse(request.CorrelationId, 501, null)
            : await _localExecutor.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);

        // The result is discarded if the link dropped or was revoked while the request ran.
        if (State != GatewayConnectionState.Online)
        {
            return;
        }

        // Responses reuse the ExecuteCommand kind; unlike the other sends, a failure here does not
        // set Offline and propagates to whoever invoked the frame handler.
        await _transport.SendAsync(
            new GatewayMessage(
                GatewayMessageKind.ExecuteCommand,
                JsonSerializer.Serialize(response, _jsonOptions)),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task OnLocalEventAsync(EventEnvelope domainEvent, CancellationToken cancellationToken)
    {
        // Events raised while not Online are dropped, not queued.
        if (State != GatewayConnectionState.Online)
        {
            return;
        }

        try
        {
            await _transport.SendAsync(
                new GatewayMessage(
                    GatewayMessageKind.DomainEvent,
                    JsonSerializer.Serialize(domainEvent, _jsonOptions)),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The error is swallowed so the event bus is not disturbed; this event is lost and
            // later ones are dropped until a reconnect.
            SetState(GatewayConnectionState.Offline);
        }
    }

    private void SetState(GatewayConnectionState state)
    {
        lock (_stateLock)
        {
            // Revoked is final: a connect under way when the token was revoked does not undo it.
            if (_state != GatewayConnectionState.Revoked)
                _state = state;
        }
    }

    /// <summary>
    /// Subscriptions are disposed before the transport closes, so frames and events arriving during
    /// shutdown are no longer routed to this agent.
    /// </summary>
    private async Task DisconnectInternalAsync(CancellationToken cancellationToken)
    {
        _eventBusSubscription?.Dispose();
        _eventBusSubscription = null;
        _transportSubscription?.Dispose();
        _transportSubscription = null;

        try
        {
            // Close errors are ignored, so revoke and dispose always finish once the subscriptions
            // are cleared.
            await _transport.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A revoked agent keeps Revoked; any other state becomes Offline.
        if (State != GatewayConnectionState.Revoked)
        {
            SetState(GatewayConnectionState.Offline);
        }

        // CancellationToken.None lets disposal wait for the transport to close without being cut
        // short.
        await DisconnectInternalAsync(CancellationToken.None).ConfigureAwait(false);
    }
}
