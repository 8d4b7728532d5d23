/*
 * Simulates an execution plan and returns the same DriverResult type that IExecutionFabric
 * returns.
 */
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Execution;

namespace Rensadex.Contracts.Services;

public interface ISimulationEngine
{
    Task<DriverResult> SimulateAsync(ExecutionPlan plan, CancellationToken cancellationToken);
}
