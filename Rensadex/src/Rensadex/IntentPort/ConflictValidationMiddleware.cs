using Rensadex.CommandPipeline;
using Rensadex.Contracts.Core;
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;
using Rensadex.DigitalTwin;

namespace Rensadex.IntentPort;

/// <summary>
/// Holds the conflict manager's lock on the command's resource while the rest of the pipeline
/// runs (through <see cref="ConflictMiddleware"/>). A command refused because another operator
/// holds the lock fails with the resource's current twin version in its message.
/// </summary>
public sealed class ConflictValidationMiddleware(InMemoryDigitalTwin digitalTwin, IConflictManager conflictManager) : ICommandMiddleware
{
    private readonly ConflictMiddleware _locks = new(conflictManager);

    public async Task<DriverResult> InvokeAsync(CommandEnvelope command, CommandPipelineDelegate next, CancellationToken cancellationToken)
    {
        var ran = false;
        var result = await _locks.InvokeAsync(command, (c, t) =>
        {
            ran = true;
            return next(c, t);
        }, cancellationToken).ConfigureAwait(false);
        if (ran)
            return result;

        var version = await digitalTwin.GetResourceVersionAsync(command.ConsumerId, command.ResourceTarget, cancellationToken).ConfigureAwait(false);
        return result with { ErrorMessage = $"{result.ErrorMessage} The resource is at twin version {version}." };
    }
}
