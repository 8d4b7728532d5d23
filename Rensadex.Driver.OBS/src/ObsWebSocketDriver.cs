using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Primitives;
using Rensadex.Contracts.Transports;

namespace Rensadex.Driver.OBS;

/// <summary>
/// Drives OBS Studio through obs-websocket v5. The transport it is given has already passed the
/// Hello/Identify handshake; each plan becomes one Request (op 6) and its RequestResponse (op 7)
/// becomes the result.
/// </summary>
public sealed class ObsWebSocketDriver : IDriver
{
    private static readonly DriverId _driverId = new("obs-websocket");

    /// <summary>Capability id → obs-websocket request type and description.</summary>
    internal static readonly IReadOnlyDictionary<string, (string RequestType, string Description)> Capabilities =
        new Dictionary<string, (string, string)>
        {
            ["obs.scene.switch"] = ("SetCurrentProgramScene", "Switches the program scene to the scene named by the resource target."),
            ["obs.stream.start"] = ("StartStream", "Starts the stream output."),
            ["obs.stream.stop"] = ("StopStream", "Stops the stream output."),
            ["obs.record.start"] = ("StartRecord", "Starts the record output."),
            ["obs.record.stop"] = ("StopRecord", "Stops the record output."),
            ["obs.input.mute"] = ("SetInputMute", "Mutes (muted: true) or unmutes the input named by the resource target."),
            ["obs.input.volume"] = ("SetInputVolume", "Sets the volume multiplier (value, 0 to 20) of the input named by the resource target.")
        };

    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> _pending = new();
    private ITransport? _transport;
    private IDisposable? _subscription;

    public DriverMetadata Metadata { get; } = new(_driverId, "OBS Studio (obs-websocket)", "obs", "1.0.0");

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
            return new DriverResult(DriverResultStatus.Failure, null, "The OBS driver is not initialised.", DateTimeOffset.UtcNow);
        if (!Capabilities.TryGetValue(plan.CapabilityId.Value, out var capability))
            return new DriverResult(DriverResultStatus.Failure, null, $"Capability '{plan.CapabilityId}' is not supported by {_driverId}.", DateTimeOffset.UtcNow);

        var requestId = plan.CommandId.ToString();
        var response = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = response;
        try
        {
            var request = new JsonObject
            {
                ["op"] = 6,
                ["d"] = new JsonObject
                {
                    ["requestType"] = capability.RequestType,
                    ["requestId"] = requestId,
                    ["requestData"] = BuildRequestData(plan)
                }
            };
            await _transport.SendAsync(new TransportMessage(JsonSerializer.SerializeToUtf8Bytes(request), TransportPriority.High, capability.RequestType), cancellationToken).ConfigureAwait(false);

            var d = await response.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            var status = d["requestStatus"];
            return status?["result"]?.GetValue<bool>() == true
                ? new DriverResult(DriverResultStatus.Success, d["responseData"]?.DeepClone(), null, DateTimeOffset.UtcNow)
                : new DriverResult(DriverResultStatus.Failure, null,
                    $"OBS refused {capability.RequestType} (code {status?["code"]}): {status?["comment"]}", DateTimeOffset.UtcNow);
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
        }
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken)
    {
        State = DriverState.Stopping;
        _subscription?.Dispose();
        // The driver owns its transport, so shutting down closes the connection.
        if (_transport is IAsyncDisposable disposable)
            await disposable.DisposeAsync().ConfigureAwait(false);
        State = DriverState.Stopped;
    }

    public Task<IReadOnlyCollection<CapabilityOffering>> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyCollection<CapabilityOffering> offerings = Capabilities.Select(pair => new CapabilityOffering(
            new CapabilityDefinition(new CapabilityId(pair.Key), new CapabilityVersion(1, 0, 0), ParameterSchema(pair.Key), pair.Value.Description),
            new ImplementationSpec(_driverId, "obs-websocket", TimeSpan.FromSeconds(5), IsIdempotent: !pair.Key.EndsWith(".start") && !pair.Key.EndsWith(".stop"))))
            .ToList();
        return Task.FromResult(offerings);
    }

    private static Dictionary<string, CapabilityParameterSchema> ParameterSchema(string capabilityId) => capabilityId switch
    {
        "obs.input.mute" => new() { ["muted"] = new(typeof(bool), true) },
        "obs.input.volume" => new() { ["value"] = new(typeof(double), true, 0, 20) },
        _ => []
    };

    private static JsonObject? BuildRequestData(ExecutionPlan plan) => plan.CapabilityId.Value switch
    {
        "obs.scene.switch" => new JsonObject { ["sceneName"] = plan.ResourceTarget },
        "obs.input.mute" => new JsonObject { ["inputName"] = plan.ResourceTarget, ["inputMuted"] = ToBoolean(plan.Payload["muted"]) },
        "obs.input.volume" => new JsonObject { ["inputName"] = plan.ResourceTarget, ["inputVolumeMul"] = ToDouble(plan.Payload["value"]) },
        _ => null
    };

    // Payload values arrive either as CLR values or, from HTTP bodies, as JsonElements.
    private static bool ToBoolean(object value) =>
        value is JsonElement element ? element.GetBoolean() : Convert.ToBoolean(value, CultureInfo.InvariantCulture);

    private static double ToDouble(object value) =>
        value is JsonElement element ? element.GetDouble() : Convert.ToDouble(value, CultureInfo.InvariantCulture);

    private Task OnMessageAsync(TransportMessage message, CancellationToken cancellationToken)
    {
        try
        {
            var node = JsonNode.Parse(message.Payload.Span);
            // Only RequestResponse frames (op 7) answer a pending request; events are ignored.
            if (node?["op"]?.GetValue<int>() == 7 && node["d"] is JsonNode d
                && d["requestId"]?.GetValue<string>() is { } requestId
                && _pending.TryGetValue(requestId, out var waiter))
            {
                waiter.TrySetResult(d);
            }
        }
        catch (JsonException)
        {
        }

        return Task.CompletedTask;
    }
}
