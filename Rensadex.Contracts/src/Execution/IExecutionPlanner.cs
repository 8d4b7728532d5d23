/*
 * Turns a command envelope into an execution plan asynchronously.
 */
using Rensadex.Contracts.Messaging;

namespace Rensadex.Contracts.Execution;

public interface IExecutionPlanner
{
    Task<ExecutionPlan> CreatePlanAsync(CommandEnvelope command, CancellationToken cancellationToken);
}
