/*
 * Starts workflows by name and returns a Guid, and registers workflows to be triggered by event
 * types.
 */
namespace Rensadex.Contracts.Services;

public interface IWorkflowEngine
{
    Task<Guid> StartAsync(string workflowName, CancellationToken cancellationToken);

    Task RegisterTriggerAsync(string eventType, string workflowName, CancellationToken cancellationToken);
}
