using System.Collections.Concurrent;
using Rensadex.Contracts.Capabilities;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Driver.Fake;

/// <summary>
/// In-process test driver: executes plans against an in-memory store of values keyed by resource
/// target, with no outside device and no transport.
/// </summary>
public sealed class FakeDriver(DriverId driverId) : IDriver
{
    private readonly ConcurrentDictionary<string, object> _values = new();

    public DriverMetadata Metadata { get; } = new(driverId, "Fake Driver (in-process, for testing)", "fake", "1.0.0");

    public DriverState State { get; private set; } = DriverState.Registered;

    /// <summary>Never touches the context's transport: the loader hands this driver a null context.</summary>
    public Task InitializeAsync(IDriverContext context, CancellationToken cancellationToken)
    {
        State = DriverState.Healthy;
        return Task.CompletedTask;
    }

    /// <summary>"fake.set" stores the payload's value under the resource target; "fake.get" returns it.</summary>
    public Task<DriverResult> ExecuteAsync(ExecutionPlan plan, CancellationToken cancellationToken)
    {
        var result = plan.CapabilityId.Value switch
        {
            "fake.set" when plan.Payload.TryGetValue("value", out var value) =>
                new DriverResult(DriverResultStatus.Success, _values[plan.ResourceTarget] = value, null, DateTimeOffset.UtcNow),
            "fake.get" when _values.TryGetValue(plan.ResourceTarget, out var stored) =>
                new DriverResult(DriverResultStatus.Success, stored, null, DateTimeOffset.UtcNow),
            "fake.set" or "fake.get" =>
                new DriverResult(DriverResultStatus.Failure, null, $"No value for '{plan.ResourceTarget}'.", DateTimeOffset.UtcNow),
            _ => new DriverResult(DriverResultStatus.Failure, null, $"Capability '{plan.CapabilityId}' is not supported by the fake driver.", DateTimeOffset.UtcNow)
        };
        return Task.FromResult(result);
    }

    public Task ShutdownAsync(CancellationToken cancellationToken)
    {
        State = DriverState.Stopped;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyCollection<CapabilityOffering>> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        var implementation = new ImplementationSpec(Metadata.DriverId, "in-memory", TimeSpan.FromSeconds(1), IsIdempotent: true);
        IReadOnlyCollection<CapabilityOffering> offerings =
        [
            new(new CapabilityDefinition(new CapabilityId("fake.set"), new CapabilityVersion(1, 0, 0),
                new Dictionary<string, CapabilityParameterSchema> { ["value"] = new(typeof(object), true) },
                "Stores the value under the resource target."), implementation),
            new(new CapabilityDefinition(new CapabilityId("fake.get"), new CapabilityVersion(1, 0, 0),
                new Dictionary<string, CapabilityParameterSchema>(),
                "Returns the value stored under the resource target."), implementation)
        ];
        return Task.FromResult(offerings);
    }
}
