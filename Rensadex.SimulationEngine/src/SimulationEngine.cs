/*
 * Builds a successful driver result for an execution plan without contacting any driver, echoing
 * one payload value and a message naming the capability and driver.
 */
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;
using Rensadex.Contracts.Services;

namespace Rensadex.SimulationEngine;

public sealed class SimulationEngine : ISimulationEngine
{
    public Task<DriverResult> SimulateAsync(ExecutionPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // An empty payload echoes null; otherwise the first value that Values enumerates is
        // echoed.
        var echoed = plan.Payload.Count > 0 ? plan.Payload.Values.First() : null;
        var result = new DriverResult(
            DriverResultStatus.Success,
            echoed,
            $"Simulated: capability '{plan.CapabilityId}' was not actually sent to driver '{plan.DriverId}'.",
            DateTimeOffset.UtcNow);

        return Task.FromResult(result);
    }
}
