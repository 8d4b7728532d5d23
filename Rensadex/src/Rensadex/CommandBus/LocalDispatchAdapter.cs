using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Services;

namespace Rensadex.CommandBus;

/// <summary>
/// The <see cref="IDispatchAdapter"/> of this node: publishes each command on the in-process
/// command bus.
/// </summary>
public sealed class LocalDispatchAdapter(InProcessCommandBus commandBus) : IDispatchAdapter
{
    public ValueTask DispatchAsync(CommandEnvelope command, CancellationToken cancellationToken) =>
        commandBus.PublishAsync(command, cancellationToken);
}
