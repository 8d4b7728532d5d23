using System.Collections.Concurrent;
using Rensadex.Contracts.Devices;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.Fake;

/// <summary>
/// Command handler of the fake test driver: SetValue and GetValue on an in-memory store per
/// device, with no outside device.
/// </summary>
public sealed class FakeDeviceCommandHandler : IDeviceCommandHandler, ICommandManifestProvider
{
    private readonly ConcurrentDictionary<(DeviceId, string), object> _values = new();

    public DriverId DriverId { get; } = new("fake");

    public Task<ExecutionOutput> ExecuteAsync(ExecutionSession session, DeviceCommand command, ConnectionProfile profile, CancellationToken cancellationToken)
    {
        var key = command.GetParameter<object>("key")?.ToString() ?? string.Empty;
        var output = command.CommandType switch
        {
            "SetValue" => ExecutionOutput.WithFields(new Dictionary<string, object>
            {
                ["key"] = key,
                ["value"] = _values[(command.DeviceId, key)] = command.Parameters.GetValueOrDefault("value") ?? string.Empty
            }),
            "GetValue" when _values.TryGetValue((command.DeviceId, key), out var value) =>
                ExecutionOutput.WithFields(new Dictionary<string, object> { ["key"] = key, ["value"] = value }),
            "GetValue" => throw new KeyNotFoundException($"No value stored for '{key}'."),
            _ => throw new NotSupportedException($"Command '{command.CommandType}' is not supported by the fake driver.")
        };
        return Task.FromResult(output);
    }

    public CommandManifest GetManifest() => new(DriverId, "1.0.0",
    [
        new CommandDefinition("SetValue", "Set value", "Stores a value under a key for this device.",
            [
                new CommandParameterDefinition("key", "Key", CommandParameterType.String, Required: true),
                new CommandParameterDefinition("value", "Value", CommandParameterType.String, Required: true)
            ],
            new CommandReturnDefinition("The stored value.", [new CommandReturnField("value", "Value", "string", "The value now stored.")]),
            [], IsDestructive: false, RequiresAcknowledgement: true),
        new CommandDefinition("GetValue", "Get value", "Returns the value stored under a key for this device.",
            [new CommandParameterDefinition("key", "Key", CommandParameterType.String, Required: true)],
            new CommandReturnDefinition("The stored value.", [new CommandReturnField("value", "Value", "string", "The value stored.")]),
            [], IsDestructive: false, RequiresAcknowledgement: false)
    ]);
}
