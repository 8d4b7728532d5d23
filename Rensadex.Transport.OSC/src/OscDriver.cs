using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Transports;

namespace Rensadex.Transport.OSC;

/// <summary>
/// What the OSC drivers share: each plan becomes one OSC message on the driver's transport, and
/// the first argument of the reply that arrives on the same address is reported as the
/// confirmed value.
/// </summary>
public abstract class OscDriver(DriverId driverId, string displayName, string consumerKind, IReadOnlyDictionary<string, string> capabilities) : IDriver
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<OscMessage>> _pending = new();
    private ITransport? _transport;
    private IDisposable? _subscription;

    public DriverMetadata Metadata { get; } = new(driverId, displayName, consumerKind, "1.0.0");

    public DriverState State { get; private set; } = DriverState.Registered;

    /// <summary>The message for a plan, or null for a capability the driver does not support.</summary>
    protected abstract OscMessage? ToMessage(ExecutionPlan plan);

    protected abstract Dictionary<string, CapabilityParameterSchema> ParameterSchema(string capabilityId);

    protected virtual bool IsIdempotent(string capabilityId) => true;

    /// <summary>True for a device that does not answer a set: the set is followed by the bare address, a query.</summary>
    protected virtual bool QueriesAfterSet => false;

    /// <summary>Whether an incoming message completes the wait on its address.</summary>
    protected virtual bool IsReply(OscMessage message) => true;

    public Task InitializeAsync(IDriverContext context, CancellationToken cancellationToken)
    {
        State = DriverState.Initializing;
        _transport = context.Transport;
        _subscription = _transport.Subscribe(OnMessageAsync);
        State = DriverState.Healthy;
        return Task.CompletedTask;
    }

    public async Task<DriverResult> ExecuteAsync(ExecutionPlan plan, CancellationToken cancellationToken)
    {
        if (_transport is null)
            return new DriverResult(DriverResultStatus.Failure, null, $"The {displayName} driver is not initialised.", DateTimeOffset.UtcNow);

        var message = ToMessage(plan);
        if (message is null)
            return new DriverResult(DriverResultStatus.Failure, null, $"Capability '{plan.CapabilityId}' is not supported by {driverId}.", DateTimeOffset.UtcNow);

        var reply = _pending.GetOrAdd(message.Address, _ => new TaskCompletionSource<OscMessage>(TaskCreationOptions.RunContinuationsAsynchronously));
        try
        {
            await SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (QueriesAfterSet)
                await SendAsync(OscMessage.Empty(message.Address), cancellationToken).ConfigureAwait(false);
            var answer = await reply.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new DriverResult(DriverResultStatus.Success, answer.Arguments.FirstOrDefault(), null, DateTimeOffset.UtcNow);
        }
        finally
        {
            _pending.TryRemove(KeyValuePair.Create(message.Address, reply));
        }
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken)
    {
        State = DriverState.Stopping;
        _subscription?.Dispose();
        // The driver owns its transport; disposing it frees the local OSC port.
        if (_transport is IAsyncDisposable disposable)
            await disposable.DisposeAsync().ConfigureAwait(false);
        State = DriverState.Stopped;
    }

    public Task<IReadOnlyCollection<CapabilityOffering>> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyCollection<CapabilityOffering> offerings = capabilities.Select(pair => new CapabilityOffering(
            new CapabilityDefinition(new CapabilityId(pair.Key), new CapabilityVersion(1, 0, 0), ParameterSchema(pair.Key), pair.Value),
            new ImplementationSpec(driverId, "osc", TimeSpan.FromSeconds(2), IsIdempotent(pair.Key))))
            .ToList();
        return Task.FromResult(offerings);
    }

    // Payload values arrive either as CLR values or, from HTTP bodies, as JsonElements.
    protected static float ToSingle(object value) =>
        value is JsonElement element ? element.GetSingle() : Convert.ToSingle(value, CultureInfo.InvariantCulture);

    protected static bool ToBoolean(object value) =>
        value is JsonElement element ? element.GetBoolean() : Convert.ToBoolean(value, CultureInfo.InvariantCulture);

    private Task SendAsync(OscMessage message, CancellationToken cancellationToken) =>
        _transport!.SendAsync(new TransportMessage(OscCodec.Encode(message), TransportPriority.High, message.Address), cancellationToken);

    private Task OnMessageAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        try
        {
            var osc = OscCodec.Decode(message.Payload.Span);
            if (IsReply(osc) && _pending.TryGetValue(osc.Address, out var waiter))
                waiter.TrySetResult(osc);
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentOutOfRangeException)
        {
            // Devices also send bundles, blobs and other feedback no driver waits for.
        }

        return Task.CompletedTask;
    }
}
