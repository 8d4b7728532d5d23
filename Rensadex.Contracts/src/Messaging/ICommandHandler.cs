/*
 * Handles one command envelope asynchronously; the command bus subscribes handlers of this type.
 */
namespace Rensadex.Contracts.Messaging;

public interface ICommandHandler
{
    Task HandleAsync(CommandEnvelope command, CancellationToken cancellationToken);
}
