using Rensadex.Contracts.Drivers;
using Rensadex.DriverRuntime;
using Rensadex.Node.Core.Lifecycle;

namespace Rensadex.Node.Core.Health;

/// <summary>Judges the node's health and readiness from its lifecycle state and its loaded drivers.</summary>
public sealed class NodeHealthReporter(NodeStateMachine stateMachine, LocalDriverRuntime driverRuntime) : IReadinessProbe
{
    public NodeHealthReport EvaluateHealth()
    {
        var state = stateMachine.State;
        var drivers = driverRuntime.GetDriverSessionSnapshots();
        var status = state is NodeState.Error or NodeState.Stopped ? NodeHealthStatus.Unhealthy
            : state is NodeState.Paused or NodeState.Recovering or NodeState.Updating or NodeState.Stopping
              || drivers.Values.Any(d => d != DriverState.Healthy) ? NodeHealthStatus.Degraded
            : NodeHealthStatus.Healthy;
        return new NodeHealthReport(status, state, drivers.ToDictionary(d => d.Key, d => d.Value.ToString()), DateTimeOffset.UtcNow);
    }

    /// <summary>Ready when the node is neither paused, stopping nor failed, and at least one driver is healthy.</summary>
    public Task<ReadinessResult> CheckAsync(CancellationToken cancellationToken)
    {
        var state = stateMachine.State;
        var reasons = new List<string>();
        if (state is NodeState.Paused or NodeState.Stopping or NodeState.Stopped or NodeState.Error)
            reasons.Add($"The node is {state}.");
        if (!driverRuntime.GetDriverSessionSnapshots().Values.Contains(DriverState.Healthy))
            reasons.Add("No driver is loaded and healthy.");
        return Task.FromResult(new ReadinessResult(reasons.Count == 0, reasons, DateTimeOffset.UtcNow));
    }
}
