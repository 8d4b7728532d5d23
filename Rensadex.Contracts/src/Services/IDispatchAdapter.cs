using Rensadex.Contracts.Messaging;

namespace Rensadex.Contracts.Services;

/// <summary>
/// Hands a command to whatever carries it to its executor: the local command bus on this node.
/// </summary>
public interface IDispatchAdapter
{
    ValueTask DispatchAsync(CommandEnvelope command, CancellationToken cancellationToken);
}
