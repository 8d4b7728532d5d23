using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Transports;
using Rensadex.Transport.OSC;

namespace Rensadex.Driver.X32;

/// <summary>
/// Drives an X32 mixer over its OSC port. The mixer does not answer a set, so each plan sends
/// the set message and then the same address without arguments, which the mixer answers with
/// the parameter's current value; that value is reported as the confirmed value.
/// </summary>
public sealed class X32OscDriver : IDriver
{
    private static readonly DriverId _driverId = new("x32-osc");

    /// <summary>Capability id → description. Channel and bus capabilities take the number (1-32, 1-16) as the resource target.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Capabilities = new Dictionary<string, string>
    {
        ["mixer.channel.fader"] = "Sets the input channel's fader, 0 to 1 (value).",
        ["mixer.channel.mute"] = "Mutes (muted: true) or unmutes the input channel.",
        ["mixer.bus.fader"] = "Sets the mix bus fader, 0 to 1 (value).",
        ["mixer.main.fader"] = "Sets the main stereo fader, 0 to 1 (value)."
    };

    private readonly ConcurrentDictionary<string, TaskCompletionSource<OscMessage>> _pending = new();
    private ITransport? _transport;
    private IDisposable? _subscription;

    public DriverMetadata Metadata { get; } = new(_driverId, "X32 mixer (OSC)", "x32", "1.0.0");

    public DriverState State { get; private set; } = DriverState.Registered;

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
            return new DriverResult(DriverResultStatus.Failure, null, "The X32 driver is not initialised.", DateTimeOffset.UtcNow);

        // Channel and bus numbers are two digits on the X32 ("/ch/01").
        var target = int.TryParse(plan.ResourceTarget, out var number) ? number.ToString("00", CultureInfo.InvariantCulture) : plan.ResourceTarget;
        var message = plan.CapabilityId.Value switch
        {
            "mixer.channel.fader" => new OscMessage($"/ch/{target}/mix/fader", [ToSingle(plan.Payload["value"])]),
            // "on" is the inverse of muted: 1 lets the channel through.
            "mixer.channel.mute" => new OscMessage($"/ch/{target}/mix/on", [ToBoolean(plan.Payload["muted"]) ? 0 : 1]),
            "mixer.bus.fader" => new OscMessage($"/bus/{target}/mix/fader", [ToSingle(plan.Payload["value"])]),
            "mixer.main.fader" => new OscMessage("/main/st/mix/fader", [ToSingle(plan.Payload["value"])]),
            _ => null
        };
        if (message is null)
            return new DriverResult(DriverResultStatus.Failure, null, $"Capability '{plan.CapabilityId}' is not supported by {_driverId}.", DateTimeOffset.UtcNow);

        var reply = _pending.GetOrAdd(message.Address, _ => new TaskCompletionSource<OscMessage>(TaskCreationOptions.RunContinuationsAsynchronously));
        try
        {
            await _transport.SendAsync(new TransportMessage(OscCodec.Encode(message), TransportPriority.High, message.Address), cancellationToken).ConfigureAwait(false);
            await _transport.SendAsync(new TransportMessage(OscCodec.Encode(OscMessage.Empty(message.Address)), TransportPriority.High, message.Address), cancellationToken).ConfigureAwait(false);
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
        IReadOnlyCollection<CapabilityOffering> offerings = Capabilities.Select(pair => new CapabilityOffering(
            new CapabilityDefinition(new CapabilityId(pair.Key), new CapabilityVersion(1, 0, 0), ParameterSchema(pair.Key), pair.Value),
            new ImplementationSpec(_driverId, "osc", TimeSpan.FromSeconds(2), IsIdempotent: true)))
            .ToList();
        return Task.FromResult(offerings);
    }

    private static Dictionary<string, CapabilityParameterSchema> ParameterSchema(string capabilityId) => capabilityId == "mixer.channel.mute"
        ? new() { ["muted"] = new(typeof(bool), true) }
        : new() { ["value"] = new(typeof(double), true, 0, 1) };

    // Payload values arrive either as CLR values or, from HTTP bodies, as JsonElements.
    private static float ToSingle(object value) =>
        value is JsonElement element ? element.GetSingle() : Convert.ToSingle(value, CultureInfo.InvariantCulture);

    private static bool ToBoolean(object value) =>
        value is JsonElement element ? element.GetBoolean() : Convert.ToBoolean(value, CultureInfo.InvariantCulture);

    private Task OnMessageAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        try
        {
            var osc = OscCodec.Decode(message.Payload.Span);
            // Only an answer that carries a value completes a wait.
            if (osc.Arguments.Count > 0 && _pending.TryGetValue(osc.Address, out var waiter))
                waiter.TrySetResult(osc);
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentOutOfRangeException)
        {
            // Other traffic from the mixer (e.g. blobs) is not waited for.
        }

        return Task.CompletedTask;
    }
}
