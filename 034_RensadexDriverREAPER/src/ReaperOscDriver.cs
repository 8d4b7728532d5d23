using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Transports;
using Rensadex.Transport.OSC;

namespace Rensadex.Driver.REAPER;

/// <summary>
/// Drives REAPER through its OSC control surface (the default pattern set). Each plan becomes one
/// OSC message; REAPER answers a change with feedback on the same address, whose first argument
/// is reported as the confirmed value.
/// </summary>
public sealed class ReaperOscDriver : IDriver
{
    private static readonly DriverId _driverId = new("reaper-osc");

    /// <summary>Capability id → description. Track capabilities take the track number as the resource target.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Capabilities = new Dictionary<string, string>
    {
        ["daw.transport.play"] = "Starts playback.",
        ["daw.transport.stop"] = "Stops playback or recording.",
        ["daw.transport.record"] = "Starts recording.",
        ["daw.tempo.set"] = "Sets the project tempo in beats per minute (value).",
        ["daw.track.volume"] = "Sets the track's volume fader, 0 to 1 (value).",
        ["daw.track.mute"] = "Mutes (muted: true) or unmutes the track."
    };

    private readonly ConcurrentDictionary<string, TaskCompletionSource<OscMessage>> _pending = new();
    private ITransport? _transport;
    private IDisposable? _subscription;

    public DriverMetadata Metadata { get; } = new(_driverId, "REAPER (OSC)", "reaper", "1.0.0");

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
            return new DriverResult(DriverResultStatus.Failure, null, "The REAPER driver is not initialised.", DateTimeOffset.UtcNow);

        var message = plan.CapabilityId.Value switch
        {
            "daw.transport.play" => OscMessage.Empty("/play"),
            "daw.transport.stop" => OscMessage.Empty("/stop"),
            "daw.transport.record" => OscMessage.Empty("/record"),
            "daw.tempo.set" => new OscMessage("/tempo/raw", [ToSingle(plan.Payload["value"])]),
            "daw.track.volume" => new OscMessage($"/track/{plan.ResourceTarget}/volume", [ToSingle(plan.Payload["value"])]),
            "daw.track.mute" => new OscMessage($"/track/{plan.ResourceTarget}/mute", [ToBoolean(plan.Payload["muted"]) ? 1 : 0]),
            _ => null
        };
        if (message is null)
            return new DriverResult(DriverResultStatus.Failure, null, $"Capability '{plan.CapabilityId}' is not supported by {_driverId}.", DateTimeOffset.UtcNow);

        var feedback = _pending.GetOrAdd(message.Address, _ => new TaskCompletionSource<OscMessage>(TaskCreationOptions.RunContinuationsAsynchronously));
        try
        {
            await _transport.SendAsync(new TransportMessage(OscCodec.Encode(message), TransportPriority.High, message.Address), cancellationToken).ConfigureAwait(false);
            var reply = await feedback.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new DriverResult(DriverResultStatus.Success, reply.Arguments.FirstOrDefault(), null, DateTimeOffset.UtcNow);
        }
        finally
        {
            _pending.TryRemove(KeyValuePair.Create(message.Address, feedback));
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
            new ImplementationSpec(_driverId, "osc", TimeSpan.FromSeconds(2), IsIdempotent: !pair.Key.StartsWith("daw.transport."))))
            .ToList();
        return Task.FromResult(offerings);
    }

    private static Dictionary<string, CapabilityParameterSchema> ParameterSchema(string capabilityId) => capabilityId switch
    {
        "daw.tempo.set" => new() { ["value"] = new(typeof(double), true, 1, 960) },
        "daw.track.volume" => new() { ["value"] = new(typeof(double), true, 0, 1) },
        "daw.track.mute" => new() { ["muted"] = new(typeof(bool), true) },
        _ => []
    };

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
            if (_pending.TryGetValue(osc.Address, out var waiter))
                waiter.TrySetResult(osc);
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentOutOfRangeException)
        {
            // REAPER also sends bundles and other feedback this driver does not wait for.
        }

        return Task.CompletedTask;
    }
}
