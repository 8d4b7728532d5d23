/*
 * Takes a command envelope and asynchronously returns a driver result.
 */
using Rensadex.Contracts.Drivers;
using Rensadex.Contracts.Messaging;

namespace Rensadex.Contracts.Services;

public interface ICommandPipeline
{
    Task<DriverResult> ProcessAsync(CommandEnvelope command, CancellationToken cancellationToken);
}
