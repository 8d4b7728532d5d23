/*
 * Publishes command envelopes and subscribes handlers, returning an IDisposable for each
 * subscription.
 */
namespace Rensadex.Contracts.Messaging;

public interface ICommandBus
{
    ValueTask PublishAsync(CommandEnvelope command, CancellationToken cancellationToken);

    IDisposable Subscribe(ICommandHandler handler);
}
