using Rensadex.CommandPipeline;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.DigitalTwin;

namespace Rensadex.IntentPort;

/// <summary>
/// Refuses a command whose capability no driver implements for its consumer, before any
/// planning; lets the rest run, then records the outcome of every real (not dry-run) command in
/// the digital twin.
/// </summary>
public sealed class CapabilityResolutionMiddleware(ICapabilityRegistry capabilityRegistry, InMemoryDigitalTwin digitalTwin) : ICommandMiddleware
{
    public async Task<DriverResult> InvokeAsync(CommandEnvelope command, CommandPipelineDelegate next, CancellationToken cancellationToken)
    {
        var implementations = await capabilityRegistry
            .GetImplementationsAsync(command.CapabilityId, command.ConsumerId, cancellationToken).ConfigureAwait(false);
        if (implementations.Count == 0)
        {
            return new DriverResult(DriverResultStatus.Failed, null,
                $"No driver implements capability '{command.CapabilityId}' for consumer '{command.ConsumerId}'.", DateTimeOffset.UtcNow);
        }

        var result = await next(command, cancellationToken).ConfigureAwait(false);
        if (!command.IsDryRun)
            digitalTwin.ApplyUpdate(command.ConsumerId, command, result);
        return result;
    }
}
