/*
 * Turns raw intent text from one operator into a collection of command envelopes.
 */
using Rensadex.Contracts.Messaging;
using Rensadex.Contracts.Primitives;

namespace Rensadex.Contracts.Gateways;

public interface INormalizer
{
    Task<IReadOnlyCollection<CommandEnvelope>> NormalizeAsync(string rawIntent, OperatorId producerId, CancellationToken cancellationToken);
}
