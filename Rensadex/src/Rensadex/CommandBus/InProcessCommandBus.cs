using System.Collections.Concurrent;
using Rensadex.Contracts.Messaging;

namespace Rensadex.CommandBus;

/// <summary>
/// Hands each published command to every subscribed handler in turn, before PublishAsync
/// completes; a command with no subscriber is dropped.
/// </summary>
public sealed class InProcessCommandBus : ICommandBus
{
    private readonly ConcurrentDictionary<ICommandHandler, byte> _handlers = new();

    public async ValueTask PublishAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        foreach (var handler in _handlers.Keys)
            await handler.HandleAsync(command, cancellationToken).ConfigureAwait(false);
    }

    public IDisposable Subscribe(ICommandHandler handler)
    {
        _handlers.TryAdd(handler, 0);
        return new Subscription(() => _handlers.TryRemove(handler, out _));
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
