using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Services;

namespace Rensadex.CommandBus;

/// <summary>Dispatches commands meant for this node through its <see cref="IDispatchAdapter"/>.</summary>
public sealed class LocalNodeDispatcher(IDispatchAdapter dispatchAdapter)
{
    public ValueTask DispatchAsync(CommandEnvelope command, CancellationToken cancellationToken) =>
        dispatchAdapter.DispatchAsync(command, cancellationToken);
}
