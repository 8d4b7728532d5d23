/*
 * Executes a plan and returns the driver result.
 */
using Rensadex.Contracts.Drivers;

namespace Rensadex.Contracts.Execution;

public interface IExecutionFabric
{
    Task<DriverResult> ExecuteAsync(ExecutionPlan plan, CancellationToken cancellationToken);
}
